/*
 * Lists DirectShow video input devices through the system device enumerator COM object and reads
 * each device's friendly name and device path from its property bag. Devices are numbered in
 * enumeration order, with fallbacks when a name or path can't be read. FindIndex enumerates again
 * and maps a stored path back to the current index. Errors are swallowed, so callers get a partial
 * or empty list rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace StartlePPI.Video
{
    /// <summary>
    /// Result record; ToString returns Name so the object can be shown directly in list controls.
    /// </summary>
    public sealed class CameraDevice
    {
        /// <summary>
        /// Position in enumeration order; devices whose properties failed to read are still
        /// counted.
        /// </summary>
        public int Index;
        public string Name;   // friendly name
        /// <summary>
        /// When no device path is available, this holds "#index:name" instead.
        /// </summary>
        public string Path;   // stable device path (preferred binding key)
        public override string ToString() { return Name; }
    }

    public static class CameraDevices
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the int return value, so callers test for 0 rather than
        /// catching exceptions.
        /// </summary>
        [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICreateDevEnum
        {
            [PreserveSig]
            int CreateClassEnumerator([In] ref Guid type, out IEnumMoniker enumMoniker, [In] int flags);
        }

        [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPropertyBag
        {
            [PreserveSig]
            int Read([In, MarshalAs(UnmanagedType.LPWStr)] string propName, [Out, MarshalAs(UnmanagedType.Struct)] out object val, [In] IntPtr errorLog);
            [PreserveSig]
            int Write([In, MarshalAs(UnmanagedType.LPWStr)] string propName, [In, MarshalAs(UnmanagedType.Struct)] ref object val);
        }

        /// <summary>
        /// Class and category identifiers passed to CreateInstance and CreateClassEnumerator.
        /// </summary>
        private static readonly Guid CLSID_SystemDeviceEnum = new Guid("62BE5D10-60EB-11d0-BD3B-00A0C911CE86");
        private static readonly Guid CLSID_VideoInputDeviceCategory = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");

        public static List<CameraDevice> List()
        {
            var result = new List<CameraDevice>();
            object enumObj = null;
            IEnumMoniker enumMoniker = null;
            try
            {
                enumObj = Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_SystemDeviceEnum));
                var sysDev = (ICreateDevEnum)enumObj;
                Guid cat = CLSID_VideoInputDeviceCategory;
                // Any non-zero result or a null enumerator returns the empty list.
                if (sysDev.CreateClassEnumerator(ref cat, out enumMoniker, 0) != 0 || enumMoniker == null)
                    return result;

                var moniker = new IMoniker[1];
                int idx = 0;
                // Next returns 0 only when it fetched the one requested moniker; any other result
                // ends the loop.
                while (enumMoniker.Next(1, moniker, IntPtr.Zero) == 0)
                {
                    string name = null, path = null;
                    object bagObj = null;
                    // Per-device guard: if binding or reading fails, the device is still added,
                    // using fallback values.
                    try
                    {
                        Guid bagId = typeof(IPropertyBag).GUID;
                        moniker[0].BindToStorage(null, null, ref bagId, out bagObj);
                        var bag = (IPropertyBag)bagObj;
                        object val;
                        if (bag.Read("FriendlyName", out val, IntPtr.Zero) == 0) name = val as string;
                        if (bag.Read("DevicePath", out val, IntPtr.Zero) == 0) path = val as string;
                    }
                    catch { }
                    finally
                    {
                        if (bagObj != null) Marshal.ReleaseComObject(bagObj);
                        // Each moniker is released and its slot cleared every iteration before the
                        // next fetch.
                        Marshal.ReleaseComObject(moniker[0]);
                        moniker[0] = null;
                    }
                    result.Add(new CameraDevice
                    {
                        Index = idx,
                        Name = string.IsNullOrEmpty(name) ? ("Camera " + idx) : name,
                        Path = string.IsNullOrEmpty(path) ? ("#" + idx + ":" + name) : path
                    });
                    idx++;
                }
            }
            catch { }
            finally
            {
                if (enumMoniker != null) Marshal.ReleaseComObject(enumMoniker);
                if (enumObj != null) Marshal.ReleaseComObject(enumObj);
            }
            return result;
        }

        /// <summary>
        /// Returns -1 for a null or empty path or for no match. Each call enumerates afresh, so the
        /// index reflects the current device order.
        /// </summary>
        public static int FindIndex(string path)
        {
            if (string.IsNullOrEmpty(path)) return -1;
            foreach (var d in List())
                if (string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase)) return d.Index;
            return -1;
        }
    }
}
