// Stand-in for Canon's EDSDK, which drives a camera over USB through its native library. No
// registry serves it and the camera is a device, so this drives none: it simulates one attached
// camera. It is written from the calls that CameraCanon makes, with only the members they use;
// its numbers are its own. Tests and examples set and read the simulated camera through StandIn.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EDSDKLib
{
    public static class EDSDK
    {
        public const uint EDS_ERR_OK = 0;
        private const uint ERR_BAD_REFERENCE = 0x60;
        private const uint ERR_NO_PROPERTY = 0x50;
        private const uint ERR_NOT_READY = 0xA102;

        public const uint PropertyEvent_All = 0x100;
        public const uint ObjectEvent_All = 0x200;
        public const uint StateEvent_All = 0x300;
        private const uint PropertyEvent_Changed = 0x101;

        public static class PropID
        {
            public const uint FocusInfo = 0x1001;
            public const uint Evf_OutputDevice = 0x1002;
            public const uint Evf_Zoom = 0x1003;
            public const uint Evf_ZoomPosition = 0x1004;
            public const uint Evf_ZoomRect = 0x1005;
            public const uint Evf_CoordinateSystem = 0x1006;
            public const uint Evf_AFMode = 0x1007;
            public const uint Evf_DepthOfFieldPreview = 0x1008;
        }

        public static class CameraCommand
        {
            public const uint DoEvfAf = 0x2001;
            public const uint DoClickWBEvf = 0x2002;
        }

        [Flags]
        public enum EvfOutputDevice : uint
        {
            TFT = 1,
            PC = 2
        }

        public struct EdsPoint
        {
            public int x;
            public int y;
        }

        public struct EdsSize
        {
            public int width;
            public int height;
        }

        public struct EdsRect
        {
            public int x;
            public int y;
            public int width;
            public int height;
        }

        public struct EdsFocusPoint
        {
            public uint justFocus;
        }

        public struct EdsFocusInfo
        {
            public uint pointNumber;
            public EdsFocusPoint[] focusPoint;
        }

        public struct EdsDeviceInfo
        {
            public uint DeviceSubType;
        }

        public struct EdsCapacity
        {
            public int NumberOfFreeClusters;
            public int BytesPerSector;
            public int Reset;
        }

        public delegate uint EdsStateEventHandler(uint inEvent, uint inParameter, IntPtr inContext);
        public delegate uint EdsObjectEventHandler(uint inEvent, IntPtr inRef, IntPtr inContext);
        public delegate uint EdsPropertyEventHandler(uint inEvent, uint inPropertyID, uint inParam, IntPtr inContext);

        /// <summary>
        /// The simulated camera: its settings, the state it was put in, and what it was sent.
        /// </summary>
        public static class StandIn
        {
            // The live-view coordinate system; each frame is a fifth of it on each side.
            public const int Width = 6000;
            public const int Height = 4000;

            public static bool Attached;
            public static uint DeviceSubType;
            public static bool SessionOpen;
            public static EdsCapacity? Capacity;
            public static EdsStateEventHandler StateHandler;
            public static EdsObjectEventHandler ObjectHandler;
            public static EdsPropertyEventHandler PropertyHandler;
            public static readonly Dictionary<uint, object> Properties = new Dictionary<uint, object>();
            public static readonly List<KeyValuePair<uint, int>> Commands = new List<KeyValuePair<uint, int>>();

            static StandIn()
            {
                Reset();
            }

            /// <summary>
            /// A camera just attached: output to its own screen, no zoom, nothing set or sent.
            /// </summary>
            public static void Reset()
            {
                lock (References)
                {
                    Attached = true;
                    DeviceSubType = 1;
                    SessionOpen = false;
                    focused = false;
                    Capacity = null;
                    StateHandler = null;
                    ObjectHandler = null;
                    PropertyHandler = null;
                    Properties.Clear();
                    Properties[PropID.Evf_OutputDevice] = (uint)EvfOutputDevice.TFT;
                    Properties[PropID.Evf_Zoom] = 1u;
                    Commands.Clear();
                }
            }
        }

        private sealed class MemoryStream
        {
            public byte[] Data = new byte[0];
            public GCHandle Pin;
        }

        private sealed class EvfImage
        {
            public MemoryStream Stream;
            public readonly Dictionary<uint, object> Properties = new Dictionary<uint, object>();
        }

        private static bool focused;
        private static readonly object CameraList = new object();
        private static readonly object Camera = new object();
        // Handed-out references and what each stands for; numbers are never reused.
        private static readonly Dictionary<IntPtr, object> References = new Dictionary<IntPtr, object>();
        private static long lastReference = 0x10000;

        private static IntPtr HandOut(object item)
        {
            lock (References)
            {
                var reference = new IntPtr(++lastReference);
                References[reference] = item;
                return reference;
            }
        }

        private static bool Is<T>(IntPtr reference, out T item) where T : class
        {
            lock (References)
            {
                References.TryGetValue(reference, out var found);
                item = found as T;
                return item != null;
            }
        }

        private static bool IsCamera(IntPtr reference)
        {
            return Is<object>(reference, out var item) && item == Camera;
        }

        public static uint EdsGetCameraList(out IntPtr outCameraListRef)
        {
            outCameraListRef = HandOut(CameraList);
            return EDS_ERR_OK;
        }

        public static uint EdsGetChildCount(IntPtr inRef, out int outCount)
        {
            outCount = StandIn.Attached ? 1 : 0;
            return Is<object>(inRef, out var item) && item == CameraList ? EDS_ERR_OK : ERR_BAD_REFERENCE;
        }

        public static uint EdsGetChildAtIndex(IntPtr inRef, int inIndex, out IntPtr outRef)
        {
            outRef = IntPtr.Zero;
            if (EdsGetChildCount(inRef, out var count) != EDS_ERR_OK || inIndex < 0 || inIndex >= count)
                return ERR_BAD_REFERENCE;
            outRef = HandOut(Camera);
            return EDS_ERR_OK;
        }

        public static uint EdsRelease(IntPtr inRef)
        {
            lock (References)
            {
                if (!References.TryGetValue(inRef, out var item))
                    return ERR_BAD_REFERENCE;
                // The reference is dropped at once, with none of the retain counting EDSDK keeps,
                // and the stream's pin is freed.
                if (item is MemoryStream stream && stream.Pin.IsAllocated)
                    stream.Pin.Free();
                References.Remove(inRef);
                return EDS_ERR_OK;
            }
        }

        public static uint EdsOpenSession(IntPtr inCameraRef)
        {
            if (!IsCamera(inCameraRef))
                return ERR_BAD_REFERENCE;
            StandIn.SessionOpen = true;
            return EDS_ERR_OK;
        }

        /// <summary>
        /// Here and in the two setters below, inEvent and inContext are ignored: one handler of
        /// each kind is kept whatever event is asked for. EDSDK instead registers the handler for
        /// the given event and hands inContext back on each call; this stub passes a zero context.
        /// </summary>
        public static uint EdsSetCameraStateEventHandler(IntPtr inCameraRef, uint inEvent, EdsStateEventHandler inStateEventHandler, IntPtr inContext)
        {
            if (!IsCamera(inCameraRef))
                return ERR_BAD_REFERENCE;
            StandIn.StateHandler = inStateEventHandler;
            return EDS_ERR_OK;
        }

        public static uint EdsSetObjectEventHandler(IntPtr inCameraRef, uint inEvent, EdsObjectEventHandler inObjectEventHandler, IntPtr inContext)
        {
            if (!IsCamera(inCameraRef))
                return ERR_BAD_REFERENCE;
            StandIn.ObjectHandler = inObjectEventHandler;
            return EDS_ERR_OK;
        }

        public static uint EdsSetPropertyEventHandler(IntPtr inCameraRef, uint inEvent, EdsPropertyEventHandler inPropertyEventHandler, IntPtr inContext)
        {
            if (!IsCamera(inCameraRef))
                return ERR_BAD_REFERENCE;
            StandIn.PropertyHandler = inPropertyEventHandler;
            return EDS_ERR_OK;
        }

        public static uint EdsGetDeviceInfo(IntPtr inCameraRef, out EdsDeviceInfo outDeviceInfo)
        {
            outDeviceInfo = new EdsDeviceInfo { DeviceSubType = StandIn.DeviceSubType };
            return IsCamera(inCameraRef) ? EDS_ERR_OK : ERR_BAD_REFERENCE;
        }

        public static uint EdsSetCapacity(IntPtr inCameraRef, EdsCapacity inCapacity)
        {
            if (!IsCamera(inCameraRef))
                return ERR_BAD_REFERENCE;
            StandIn.Capacity = inCapacity;
            return EDS_ERR_OK;
        }

        public static uint EdsSendCommand(IntPtr inCameraRef, uint inCommand, int inParam)
        {
            lock (References)
            {
                if (!IsCamera(inCameraRef))
                    return ERR_BAD_REFERENCE;
                StandIn.Commands.Add(new KeyValuePair<uint, int>(inCommand, inParam));
                // The simulated lens finds focus as soon as autofocus starts.
                if (inCommand == CameraCommand.DoEvfAf)
                    focused = inParam != 0;
                return EDS_ERR_OK;
            }
        }

        /// <summary>
        /// Keeps the value under its property, and tells the property-event handler when it changed.
        /// </summary>
        public static uint EdsSetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, object inPropertyData)
        {
            lock (References)
            {
                if (!IsCamera(inRef))
                    return ERR_BAD_REFERENCE;
                // inPropertySize is ignored and the object itself is kept, where EDSDK copies that
                // many bytes. A later read succeeds only when it asks for the same type.
                StandIn.Properties.TryGetValue(inPropertyID, out var old);
                StandIn.Properties[inPropertyID] = inPropertyData;
                if (!Equals(old, inPropertyData) && StandIn.PropertyHandler != null)
                    StandIn.PropertyHandler(PropertyEvent_Changed, inPropertyID, (uint)inParam, IntPtr.Zero);
                return EDS_ERR_OK;
            }
        }

        private static uint GetPropertyData<T>(IntPtr inRef, uint inPropertyID, ref T outPropertyData)
        {
            lock (References)
            {
                Dictionary<uint, object> properties;
                if (IsCamera(inRef))
                    properties = StandIn.Properties;
                else if (Is<EvfImage>(inRef, out var image))
                    properties = image.Properties;
                else
                    return ERR_BAD_REFERENCE;

                object value;
                // Focus info is made up on each read: a single point, in focus once DoEvfAf was
                // sent with a non-zero parameter, rather than what a lens reports.
                if (properties == StandIn.Properties && inPropertyID == PropID.FocusInfo)
                {
                    var point = new EdsFocusPoint { justFocus = focused ? 1u : 0u };
                    value = new EdsFocusInfo { pointNumber = 1, focusPoint = new[] { point } };
                }
                else if (!properties.TryGetValue(inPropertyID, out value))
                    return ERR_NO_PROPERTY;

                if (!(value is T))
                    return ERR_NO_PROPERTY;
                outPropertyData = (T)value;
                return EDS_ERR_OK;
            }
        }

        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, out uint outPropertyData)
        {
            outPropertyData = 0;
            return GetPropertyData(inRef, inPropertyID, ref outPropertyData);
        }

        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, ref EdsFocusInfo outPropertyData)
        {
            return GetPropertyData(inRef, inPropertyID, ref outPropertyData);
        }

        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, ref EdsRect outPropertyData)
        {
            return GetPropertyData(inRef, inPropertyID, ref outPropertyData);
        }

        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, ref EdsSize outPropertyData)
        {
            return GetPropertyData(inRef, inPropertyID, ref outPropertyData);
        }

        public static uint EdsCreateMemoryStream(ulong inBufferSize, out IntPtr outStream)
        {
            // inBufferSize is ignored, where EDSDK allocates a buffer of that size; the stream
            // stays empty until a frame is written into it.
            outStream = HandOut(new MemoryStream());
            return EDS_ERR_OK;
        }

        public static uint EdsCreateEvfImageRef(IntPtr inStreamRef, out IntPtr outEvfImageRef)
        {
            outEvfImageRef = IntPtr.Zero;
            if (!Is<MemoryStream>(inStreamRef, out var stream))
                return ERR_BAD_REFERENCE;
            outEvfImageRef = HandOut(new EvfImage { Stream = stream });
            return EDS_ERR_OK;
        }

        /// <summary>
        /// Writes the frame of this moment into the image's stream, with the zoom, zoom rect and
        /// coordinate system it was taken at. Frames go out only while the PC receives live view.
        /// </summary>
        public static uint EdsDownloadEvfImage(IntPtr inCameraRef, IntPtr inEvfImageRef)
        {
            lock (References)
            {
                if (!IsCamera(inCameraRef) || !Is<EvfImage>(inEvfImageRef, out var image))
                    return ERR_BAD_REFERENCE;
                if (((uint)StandIn.Properties[PropID.Evf_OutputDevice] & (uint)EvfOutputDevice.PC) == 0)
                    return ERR_NOT_READY;

                uint zoom = (uint)StandIn.Properties[PropID.Evf_Zoom];
                var rect = new EdsRect { width = StandIn.Width / (int)zoom, height = StandIn.Height / (int)zoom };
                if (zoom != 1)
                {
                    // Centred until a position is set, and kept inside the view.
                    var position = StandIn.Properties.TryGetValue(PropID.Evf_ZoomPosition, out var set) ? (EdsPoint)set
                        : new EdsPoint { x = (StandIn.Width - rect.width) / 2, y = (StandIn.Height - rect.height) / 2 };
                    rect.x = Math.Max(0, Math.Min(position.x, StandIn.Width - rect.width));
                    rect.y = Math.Max(0, Math.Min(position.y, StandIn.Height - rect.height));
                }

                image.Properties[PropID.Evf_Zoom] = zoom;
                image.Properties[PropID.Evf_ZoomRect] = rect;
                image.Properties[PropID.Evf_CoordinateSystem] = new EdsSize { width = StandIn.Width, height = StandIn.Height };
                if (image.Stream.Pin.IsAllocated)
                    image.Stream.Pin.Free();
                // Every frame is the same blank grey JPEG of 1200x800 whatever the zoom, where
                // EDSDK delivers the live picture.
                image.Stream.Data = BlankJpeg(StandIn.Width / 5, StandIn.Height / 5);
                return EDS_ERR_OK;
            }
        }

        public static uint EdsGetLength(IntPtr inStreamRef, out ulong outLength)
        {
            outLength = 0;
            if (!Is<MemoryStream>(inStreamRef, out var stream))
                return ERR_BAD_REFERENCE;
            outLength = (ulong)stream.Data.Length;
            return EDS_ERR_OK;
        }

        public static uint EdsGetPointer(IntPtr inStreamRef, out IntPtr outPointer)
        {
            lock (References)
            {
                outPointer = IntPtr.Zero;
                if (!Is<MemoryStream>(inStreamRef, out var stream))
                    return ERR_BAD_REFERENCE;
                if (!stream.Pin.IsAllocated)
                    stream.Pin = GCHandle.Alloc(stream.Data, GCHandleType.Pinned);
                outPointer = stream.Pin.AddrOfPinnedObject();
                return EDS_ERR_OK;
            }
        }

        /// <summary>
        /// A mid-grey baseline JPEG: one component, and tables that code every 8x8 block as a zero
        /// DC difference followed by the end of the block, one bit each.
        /// </summary>
        private static byte[] BlankJpeg(int width, int height)
        {
            var jpeg = new List<byte> { 0xFF, 0xD8 };
            AddSegment(jpeg, 0xE0, 0x4A, 0x46, 0x49, 0x46, 0, 1, 1, 0, 0, 1, 0, 1, 0, 0);
            var quantisation = new byte[65];
            for (int i = 1; i < quantisation.Length; i++)
                quantisation[i] = 1;
            AddSegment(jpeg, 0xDB, quantisation);
            AddSegment(jpeg, 0xC0, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0);
            var dcTable = new byte[18];
            dcTable[1] = 1;
            AddSegment(jpeg, 0xC4, dcTable);
            var acTable = new byte[18];
            acTable[0] = 0x10;
            acTable[1] = 1;
            AddSegment(jpeg, 0xC4, acTable);
            AddSegment(jpeg, 0xDA, 1, 1, 0, 0, 63, 0);

            int bits = (width + 7) / 8 * ((height + 7) / 8) * 2;
            jpeg.AddRange(new byte[bits / 8]);
            if (bits % 8 != 0)
                jpeg.Add((byte)(0xFF >> (bits % 8)));
            jpeg.AddRange(new byte[] { 0xFF, 0xD9 });
            return jpeg.ToArray();
        }

        private static void AddSegment(List<byte> jpeg, byte marker, params byte[] data)
        {
            jpeg.AddRange(new byte[] { 0xFF, marker, (byte)((data.Length + 2) >> 8), (byte)(data.Length + 2) });
            jpeg.AddRange(data);
        }
    }
}
