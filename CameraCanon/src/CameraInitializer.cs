/*
 * Connects to the first camera the EDSDK lists, registers the three event handler delegates on it,
 * opens a session and sets two properties so that shots go to the PC. ConnectToCamera drives the
 * sequence: GetCameraPtr gets the raw pointer, SetEventHandlers passes the delegates from the
 * public properties to the SDK, then EdsOpenSession runs, followed by SetSaveDevice. The handler
 * properties are read only at registration, so they must be assigned before ConnectToCamera is
 * called. Each step logs through Trace and returns false on its first failure.
 */
using System;
using System.Diagnostics;
using EDSDKLib;

namespace Camera.Canon
{
  internal class CameraInitializer
  {
    // properties of a camera to let it transfer data to PC instead of storing it internally

    private const uint CANON_ADVANCED_MODE_PROPERTY = 0x0100_0000;
    private const int CANON_ADVANCED_MODE_PARAMETER = 0x22E1;
    private const uint CANON_ADVANCED_MODE_VALUE = 0xC53;

    private const uint SAVE_TO_PC_PROPERTY = 0x0000000B;
    private const int SAVE_TO_PC_PARAMETER = 0x0;
    private const uint SAVE_TO_PC_VALUE = 0x00000002;

    /// <summary>
    /// Later changes to these properties do not re-register anything with the SDK.
    /// </summary>
    public EDSDK.EdsStateEventHandler StateEventHandler { get; set; }
    public EDSDK.EdsObjectEventHandler ObjectEventHandler { get; set; }
    public EDSDK.EdsPropertyEventHandler PropertyEventHandler { get; set; }

    /// <summary>
    /// Only index 0 of the camera list is used. The using block disposes the list reference, while
    /// the child pointer outlives it and is released here only on failure.
    /// </summary>
    private bool GetCameraPtr(out nint cameraPtr)
    {
      cameraPtr = IntPtr.Zero;
      uint err = EDSDK.EdsGetCameraList(out var list);
      nint cam;
      using (var listRef = new CanonRef(list))
      {
        if (err != EDSDK.EDS_ERR_OK) return false;
        int count;
        err = EDSDK.EdsGetChildCount(listRef.Ref, out count);
        if (err != EDSDK.EDS_ERR_OK) return false;
        // No connected camera returns false without logging.
        if (count < 1) return false;
        err = EDSDK.EdsGetChildAtIndex(listRef.Ref, 0, out cam);
      }

      if (err != EDSDK.EDS_ERR_OK || cam == IntPtr.Zero)
      {
        Trace.TraceError("Error connecting camera");

        if (cam != IntPtr.Zero) EDSDK.EdsRelease(cam);

        return false;
      }

      // On success the caller owns this pointer.
      cameraPtr = cam;
      return true;
    }

    private bool InitializeCamera(CanonRef camera)
    {
      // Установка обработчиков входящих событий
      if (!SetEventHandlers(camera)) return false;

      return true;
    }

    public bool ConnectToCamera(out CanonRef cameraRef)
    {
      // cameraRef is assigned on every path, as an empty CanonRef when no camera is found.
      cameraRef = new CanonRef();
      if (!GetCameraPtr(out var cameraPtr)) return false;
      
      cameraRef = new CanonRef(cameraPtr);
      // Handlers are registered on the raw reference before the session is opened.
      if (!SetEventHandlers(cameraRef)) return false;

      // Открытие сеанса связи с первым в списке устройством
      if (EDSDK.EdsOpenSession(cameraRef.Ref) != EDSDK.EDS_ERR_OK)
      {
        Trace.TraceError("Can't open camera session");
        return false;
      }

      // Магия Canon
      if (EDSDK.EdsSetPropertyData(cameraRef.Ref, CANON_ADVANCED_MODE_PROPERTY,
        CANON_ADVANCED_MODE_PARAMETER, sizeof(uint), CANON_ADVANCED_MODE_VALUE) != EDSDK.EDS_ERR_OK)
      {
        Trace.TraceError("Can't start canon magic");
        return false;
      }

      if (!SetSaveDevice(cameraRef)) return false;

      return true;
    }

    private static bool SetSaveDevice(CanonRef cameraRef)
    {
      // Чтобы отдавал снимки на комп
      if (EDSDK.EdsSetPropertyData(cameraRef.Ref, SAVE_TO_PC_PROPERTY,
        SAVE_TO_PC_PARAMETER, sizeof(uint), SAVE_TO_PC_VALUE) != EDSDK.EDS_ERR_OK)
      {
        Trace.TraceError("Can't set PC as save host");
        return false;
      }


      EDSDK.EdsDeviceInfo info;
      if (EDSDK.EdsGetDeviceInfo(cameraRef.Ref, out info) != EDSDK.EDS_ERR_OK)
      {
        Trace.TraceError("Can't get device type");
        return false;
      }

      // For a non-zero subtype the camera is told the host has Int32.MaxValue clusters of 0x1000
      // (4096) bytes free, with Reset set to 1.
      if (info.DeviceSubType != 0)
      {
        var free = new EDSDK.EdsCapacity
        {
          NumberOfFreeClusters = Int32.MaxValue,
          BytesPerSector = 0x1000,
          Reset = 1
        };
        EDSDK.EdsSetCapacity(cameraRef.Ref, free);
      }

      return true;
    }

    private bool SetEventHandlers(CanonRef cameraRef)
    {
      // Установка обработчика события извещения о состоянии камеры
      UInt32 err = EDSDK.EdsSetCameraStateEventHandler(cameraRef.Ref, EDSDK.StateEvent_All, StateEventHandler, IntPtr.Zero);

      // Установка обработчика события загрузки снятого изображения
      if (err == EDSDK.EDS_ERR_OK)
        err = EDSDK.EdsSetObjectEventHandler(cameraRef.Ref, EDSDK.ObjectEvent_All, ObjectEventHandler, IntPtr.Zero);

      // Установка обработчика события изменения параметров настройки
      if (err == EDSDK.EDS_ERR_OK)
        err = EDSDK.EdsSetPropertyEventHandler(cameraRef.Ref, EDSDK.PropertyEvent_All, PropertyEventHandler, IntPtr.Zero);

      if (err != EDSDK.EDS_ERR_OK)
      {
        Trace.TraceError("Can't set camera events handlers");
        return false;
      }

      return true;
    }
  }
}
