/*
 * Declares the gimbal board's WCF service. Each method is an operation a client calls on the
 * server: hardware and motor setup, position, speed and path moves, lamp states, board queries and
 * stopping a scan.
 */
using System.ServiceModel;

namespace HardwareInterop
{
    /// <summary>
    /// The gimbal board's service contract; the server hosts it on net.pipe://localhost/ViBox.
    /// </summary>
    [ServiceContract]
    public interface IGimbalHardware
    {
        [OperationContract]
        bool InitHardware(string path);

        [OperationContract]
        bool InitMotors();

        [OperationContract]
        bool SetPosition(int[] nDirections, double[] dValues, bool bWait);

        [OperationContract]
        bool SetSpeed(int[] nDirections, double[] dValues);

        [OperationContract]
        uint GetSystemType();

        [OperationContract]
        bool SetLampState(int indicator, bool state);

        [OperationContract]
        bool GetLampState(int indicator);

        [OperationContract]
        bool MovePath(int[] directions, double[] points);

        [OperationContract]
        bool IsDvBoard();

        /// <summary>
        /// This void operation is not marked one-way, so a caller still waits for the server's
        /// reply.
        /// </summary>
        [OperationContract]
        void StopScan();
    }
}
