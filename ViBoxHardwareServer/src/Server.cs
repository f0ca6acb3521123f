/*
 * Hosts a WCF service on a local named pipe that passes gimbal commands through to the native
 * ViBoxHardware.dll. Main opens the host and keeps it running until a console line is read. Each
 * ViBoxHardware call checks its arrays where needed, sometimes logs to the console, and forwards
 * to the matching P/Invoke declaration in ViBoxHardwareDll. The instance holds the sensor callback
 * list and a disposal flag, so the driver's Release runs at most once, from Dispose or the
 * finalizer.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Runtime.InteropServices;
using HardwareInterop;
using System.Security.Permissions;

namespace ViBoxHardwareServer
{
    class Program
    {
        static void Main(string[] args)
        {
            using (ServiceHost host = new ServiceHost(typeof(ViBoxHardware), new Uri("net.pipe://localhost/")))
            {
                host.AddServiceEndpoint(typeof(IGimbalHardware), new NetNamedPipeBinding(), "ViBox");
                host.Open();
                // Blocks until Enter is pressed or input ends, which keeps the service accepting
                // calls; Close then shuts the host down.
                Console.ReadLine();
                host.Close();
            }
        }
    }

    public class ViBoxHardware : IGimbalHardware, IDisposable
    {
        /// <summary>
        /// Set after the first release attempt so a later Dispose or the finalizer does not call
        /// Release again.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls
        // The driver keeps only function pointers, so the delegates stay referenced here.
        private readonly List<ViBoxHardwareDll.SensorCallback> sensorCallbacks = new List<ViBoxHardwareDll.SensorCallback>();
        public bool InitHardware(string path)
        {
            Console.WriteLine("InitHardware " + path + "\n");
            return ViBoxHardwareDll.InitHardware(path);
        }

        public bool InitMotors()
        {
            Console.WriteLine("InitMotors \n");
            return ViBoxHardwareDll.InitMotors();
        }

        public bool SetPosition(int[] nDirections, double[] dValues, bool bWait)
        {
            // Null or mismatched arrays return false without reaching the driver, because the
            // driver gets only one count for both arrays; for example, two directions and two
            // values pass nCount 2.
            if (nDirections == null || dValues == null || nDirections.Length != dValues.Length)
                return false;
            Console.WriteLine("SetPosition\n");
            return ViBoxHardwareDll.SetPosition(nDirections, dValues, nDirections.Length, bWait);

        }

        public bool SetSpeed(int[] nDirections, double[] dValues)
        {
            if (nDirections == null || dValues == null || nDirections.Length != dValues.Length)
                return false;
            Console.WriteLine("SetSpeed\n");
            return ViBoxHardwareDll.SetSpeed(nDirections, dValues, nDirections.Length);
        }

        public uint GetSystemType()
        {
            Console.WriteLine("GetSystemType\n");
            return ViBoxHardwareDll.GetSystemType();
        }

        public uint SubscribeToSensorUpdate(ViBoxHardwareDll.SensorCallback sensorCallback)
        {
            // Every subscription is appended, even a repeat of the same delegate, and the list is
            // never cleared, so callbacks stay alive for the life of this instance.
            sensorCallbacks.Add(sensorCallback);
            return ViBoxHardwareDll.SubscribeToSensorUpdate(sensorCallback);
        }

        public bool SetLampState(int indicator, bool state)
        {
            return ViBoxHardwareDll.SetLampState(indicator, state);
        }

        public bool GetLampState(int indicator)
        {
            return ViBoxHardwareDll.GetLampState(indicator);
        }

        public bool MovePath(int[] directions, double[] points)
        {
            try
            {
                // points is a flat array, and the point count comes from integer division: 3
                // directions and 12 values give 4 points, and 13 values also give 4. An empty
                // directions array causes a division by zero and a null array causes a null
                // reference; both are caught below and reported as false.
                return ViBoxHardwareDll.MovePath(directions, points, directions.Length, points.Length / directions.Length);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsDvBoard()
        {
            // Any exception, including failure to load the DLL or find the entry point, is
            // reported as false.
            try
            {
                return ViBoxHardwareDll.IsDvBoxBoard();
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void StopScan()
        {
            // Failures are swallowed, so the caller gets no sign that the stop did not happen.
            try
            {
                ViBoxHardwareDll.StopScan();
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// The disposing flag does not change the work, so the same release runs from Dispose and
        /// from the finalizer. The flag is set even if Release throws.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                try
                {
                    ViBoxHardwareDll.Release();
                }
                catch
                {
                }
                this.disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        ~ViBoxHardware()
        {
            Dispose(false);
        }        

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        #endregion
    }

    /// <summary>
    /// Declares stdcall imports from ViBoxHardware.dll. Boolean results marked U1 are read as a
    /// single byte instead of the default four-byte BOOL.
    /// </summary>
    public class ViBoxHardwareDll
    {
        /// <summary>
        /// Native code calls this with an int and a one-byte bool.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SensorCallback(int value, [MarshalAs(UnmanagedType.U1)] bool State);

        /// <summary>
        /// The path is passed as a null-terminated ANSI string.
        /// </summary>
        [DllImport("ViBoxHardware.dll", EntryPoint = "InitHardware", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool InitHardware([MarshalAs(UnmanagedType.LPStr)]string path);

        [DllImport("ViBoxHardware.dll", EntryPoint = "InitMotors", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool InitMotors();

        /// <summary>
        /// The arrays are passed as pointers to their first elements, so nCount must not exceed
        /// either length. bWait has no MarshalAs, so it is sent as a four-byte BOOL.
        /// </summary>
        [DllImport("ViBoxHardware.dll", EntryPoint = "SetPosition", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SetPosition([MarshalAs(UnmanagedType.LPArray)]int[] nDirections, [MarshalAs(UnmanagedType.LPArray)]double[] dValues, int nCount, bool bWait);

        [DllImport("ViBoxHardware.dll", EntryPoint = "SetSpeed", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SetSpeed([MarshalAs(UnmanagedType.LPArray)]int[] nDirections, [MarshalAs(UnmanagedType.LPArray)]double[] dValues, int nCount);

        [DllImport("ViBoxHardware.dll", EntryPoint = "GetSystemType", CallingConvention = CallingConvention.StdCall)]
        public static extern uint GetSystemType();

        [DllImport("ViBoxHardware.dll", EntryPoint = "SubscribeToSensorUpdate", CallingConvention = CallingConvention.StdCall)]
        public static extern uint SubscribeToSensorUpdate([MarshalAs(UnmanagedType.FunctionPtr)]SensorCallback sensorCallback);

        [DllImport("ViBoxHardware.dll", EntryPoint = "SetLampState", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SetLampState(int indicator, [MarshalAs(UnmanagedType.U1)]bool state);

        [DllImport("ViBoxHardware.dll", EntryPoint = "GetLampState", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GetLampState(int indicator);

        [DllImport("ViBoxHardware.dll", EntryPoint = "Release", CallingConvention = CallingConvention.StdCall)]
        public static extern void Release();

        /// <summary>
        /// The native side sees only the two counts, so nDirsCount times nPointsCount must not
        /// exceed the length of points.
        /// </summary>
        [DllImport("ViBoxHardware.dll", EntryPoint = "MovePath", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool MovePath([MarshalAs(UnmanagedType.LPArray)]int[] nDirections, [MarshalAs(UnmanagedType.LPArray)]double[] points, int nDirsCount, int nPointsCount);
        [DllImport("ViBoxHardware.dll", EntryPoint = "StopScan", CallingConvention = CallingConvention.StdCall)]
        public static extern void StopScan();
        [DllImport("ViBoxHardware.dll", EntryPoint = "IsDvBoxBoard", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool IsDvBoxBoard();
    }
}
