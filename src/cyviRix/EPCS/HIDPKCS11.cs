/*
 * Declares bindings to the PKCS#11 functions in acpkcs211.dll and wraps them in a small managed
 * API for reading objects from a token. A caller runs Initialize, lists slots with GetSlotList,
 * opens a Session on a Slot with OpenSession, and may Login. It then calls FindObjects with a
 * template of Attribute criteria, which returns the label and value bytes of each matching object,
 * and finally calls Close. Initialize, GetSlotList, Slot.GetSlotInfo and OpenSession throw
 * EPCSNetSignatureException on a native error, while Session methods return or drop the code.
 * Template and attribute buffers come from UnmanagedMemory and are freed inside FindObjects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace cyviRix.EPCS
{
    public static class HIDPKCS11
    {
        /// <summary>
        /// Return codes of the native calls below. Initialize treats CKR_OK and
        /// CKR_CRYPTOKI_ALREADY_INITIALIZED as success, and Session.Login returns its code raw so a
        /// caller can compare it with the PIN codes here.
        /// </summary>
        public const int CKR_OK = 0;
        public const int CKR_ATTRIBUTE_TYPE_INVALID = 18;
        public const int CKR_SESSION_HANDLE_INVALID = 179;
        public const int CKR_USER_NOT_LOGGED_IN = 257;
        public const int CKR_CRYPTOKI_NOT_INITIALIZED = 400;
        public const int CKR_CRYPTOKI_ALREADY_INITIALIZED = 401;
        public const int CKR_PIN_INCORRECT = 160;
        public const int CKR_PIN_INVALID = 161;
        public const int CKR_PIN_EXPIRED = 163;
        public const int CKR_PIN_LOCKED = 164;
        /// <summary>
        /// Bits of the token flags word, tested with a bitwise AND, e.g. (Flags &amp;
        /// CKF_LOGIN_REQUIRED) != 0.
        /// </summary>
        public const int CKF_LOGIN_REQUIRED = 4;
        public const int CKF_USER_PIN_INITIALIZED = 8;
        public const int CKF_PROTECTED_AUTHENTICATION_PATH = 256;
        public const int CKF_TOKEN_INITIALIZED = 1024;
        public const int CKF_SO_PIN_COUNT_LOW = 1048576;
        public const int CKF_SO_PIN_FINAL_TRY = 2097152;
        public const int CKF_SO_PIN_LOCKED = 4194304;
        /// <summary>
        /// Session flags for OpenSession. PKCS#11 requires CKF_SERIAL_SESSION on every open, so a
        /// read-write session passes 2 | 4 = 6.
        /// </summary>
        public const int CKF_RW_SESSION = 2;
        public const int CKF_SERIAL_SESSION = 4;
        /// <summary>
        /// Attribute types used in Attribute and CK_ATTRIBUTE. FindObjects reads CKA_LABEL and
        /// CKA_VALUE from each matched object.
        /// </summary>
        public const int CKA_CLASS = 0;
        public const int CKA_TOKEN = 1;
        public const int CKA_LABEL = 3;
        public const int CKA_VALUE = 17;
        public const int CKA_CERTIFICATE_CATEGORY = 135;
        public const int CKO_CERTIFICATE = 1;
        public const int CKU_USER = 1;

        /// <summary>
        /// This is a class rather than a struct, so passing an instance to C_Initialize marshals a
        /// pointer to these fields, which is the form the native call takes. In PKCS#11, flags 2 is
        /// CKF_OS_LOCKING_OK, and all four mutex callbacks are left null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public class CK_C_INITIALIZE_ARGS
        {
            public IntPtr CreateMutex = IntPtr.Zero;
            public IntPtr DestroyMutex = IntPtr.Zero;
            public IntPtr LockMutex = IntPtr.Zero;
            public IntPtr UnlockMutex = IntPtr.Zero;
            public uint flags = 0x00000002;
            public IntPtr pReserved = IntPtr.Zero;
            public CK_C_INITIALIZE_ARGS()
            {
            }
        }

        /// <summary>
        /// Each part is marshalled as a one-byte array, so Major[0] and Minor[0] hold the version
        /// numbers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct CK_VERSION
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public byte[] Major;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public byte[] Minor;
        }

        /// <summary>
        /// Pack = 1 lays the fields out with no padding. Fixed-size text fields arrive as raw
        /// blank-padded bytes, not terminated strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct CK_INFO
        {
            public CK_VERSION CryptokiVersion;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ManufacturerId;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] LibraryDescription;
            public CK_VERSION LibraryVersion;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct CK_SLOT_INFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] SlotDescription;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ManufacturerId;
            public uint Flags;
            public CK_VERSION HardwareVersion;
            public CK_VERSION FirmwareVersion;
        }

        /// <summary>
        /// Filled by C_GetTokenInfo. Flags holds the CKF_ token bits above, and the byte fields are
        /// blank-padded text.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct CK_TOKEN_INFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Label;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ManufacturerId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] Model;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] SerialNumber;
            public uint Flags;
            public uint MaxSessionCount;
            public uint SessionCount;
            public uint MaxRwSessionCount;
            public uint RwSessionCount;
            public uint MaxPinLen;
            public uint MinPinLen;
            public uint TotalPublicMemory;
            public uint FreePublicMemory;
            public uint TotalPrivateMemory;
            public uint FreePrivateMemory;
            public CK_VERSION HardwareVersion;
            public CK_VERSION FirmwareVersion;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] UtcTime;
        }

        /// <summary>
        /// One template entry, in which value points to valueLen bytes of unmanaged memory. When
        /// value is zero, C_GetAttributeValue only writes the needed length into valueLen, and
        /// FindObjects relies on this for its first pass.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct CK_ATTRIBUTE
        {
            public uint type;
            public IntPtr value;
            public uint valueLen;
            public CK_ATTRIBUTE(uint type, IntPtr value, uint valueLen)
            {
                this.type = type;
                this.value = value;
                this.valueLen = valueLen;
            }
        }

        [DllImport(@"acpkcs211.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int C_Initialize(CK_C_INITIALIZE_ARGS initArgs);

        [DllImport(@"acpkcs211.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int C_Finalize(IntPtr reserved);

        [DllImport(@"acpkcs211.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int C_GetInfo(ref CK_INFO info);

        /// <summary>
        /// With slotList null, only count is written. Otherwise count gives the array's capacity on
        /// input.
        /// </summary>
        [DllImport(@"acpkcs211.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int C_GetSlotList(bool tokenPresent, uint[] slotList, ref uint count);

        [DllImport(@"acpkcs211.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int C_GetSlotInfo(uint slotId, ref CK_SLOT_INFO info);

        [DllImport(@"acpkcs211.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int C_GetTokenInfo(uint slotId, ref CK_TOKEN_INFO info);

        [DllImport(@"acpkcs211.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int C_OpenSession(uint slotId, uint flags, IntPtr application, IntPtr notify, out uint session);

        [DllImport(@"acpkcs211.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int C_CloseSession(uint session);

        [DllImport(@"acpkcs211.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int C_FindObjectsInit(uint session, CK_ATTRIBUTE[] template, uint count);

        [DllImport(@"acpkcs211.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int C_FindObjectsFinal(uint session);

        /// <summary>
        /// Writes up to maxObjectCount handles into objectId and the number written into
        /// objectCount. A count of zero means the search has no further results.
        /// </summary>
        [DllImport(@"acpkcs211.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int C_FindObjects(uint session, uint[] objectId, uint maxObjectCount, ref uint objectCount);

        /// <summary>
        /// [In, Out] copies the template back after the call, so the lengths and pointers the
        /// library writes into each entry reach managed code.
        /// </summary>
        [DllImport(@"acpkcs211.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int C_GetAttributeValue(uint session, uint objectId, [In, Out] CK_ATTRIBUTE[] template, uint count);

        [DllImport(@"acpkcs211.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int C_Login(uint session, int userType, byte[] pin, uint pinLen);

        [DllImport(@"acpkcs211.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int C_Logout(uint session);

        /// <summary>
        /// An already initialized library counts as success, so calling this more than once does
        /// not throw. Any other code throws, with the numeric code in the message.
        /// </summary>
        public static void Initialize(String dllName = "acpkcs211.dll")
        {
            int result = C_Initialize(new CK_C_INITIALIZE_ARGS());
            switch (result)
            {
                case CKR_OK:
                case CKR_CRYPTOKI_ALREADY_INITIALIZED:
                    break;
                default:
                    throw new EPCSNetSignatureException("Initialize HID USB failed: " + result);
            }
        }

        /// <summary>
        /// The slot id is stored as an int and cast back to uint for each native call.
        /// </summary>
        public struct Slot
        {
            public int Id;
            public SlotInfo GetSlotInfo()
            {
                CK_SLOT_INFO info = new CK_SLOT_INFO();
                int result = C_GetSlotInfo((uint)Id, ref info);
                if (result != CKR_OK)
                {
                    throw new EPCSNetSignatureException("GetSlotInfo HID USB failed: " + result);
                }

                // The fixed fields are decoded with the system default code page, and Trim strips
                // the blank padding. For example, a 64-byte description of "Reader" followed by 58
                // spaces becomes "Reader".
                return new SlotInfo()
                {
                    slotDescription = Encoding.Default.GetString(info.SlotDescription)?.Trim(),
                    manufacturerID = Encoding.Default.GetString(info.ManufacturerId)?.Trim(),
                    flags = (int)info.Flags,
                    hardwareVersion = info.HardwareVersion,
                    firmwareVersion = info.FirmwareVersion
                };
            }
        }

        /// <summary>
        /// Uses the two-call PKCS#11 pattern. The first call, with a null buffer, returns only the
        /// count, and the second call fills an array of that size. With present set, only slots
        /// with a token are listed. Zero slots yields an empty array, not an exception.
        /// </summary>
        public static Slot[] GetSlotList(bool present)
        {
            List<Slot> result = new List<Slot>();

            uint count = 0;
            int ret = C_GetSlotList(present, null, ref count);
            if (ret != CKR_OK)
            {
                throw new EPCSNetSignatureException("GetSlotList HID USB failed: " + ret);
            }

            // With no slots the second call is skipped and an empty array is returned.
            if (count > 0)
            {
                uint[] slotArray = new uint[count];
                ret = C_GetSlotList(present, slotArray, ref count);
                if (ret != CKR_OK)
                {
                    throw new EPCSNetSignatureException("GetSlotList HID USB failed: " + ret);
                }
                foreach (uint slotId in slotArray)
                {
                    result.Add(new Slot() { Id = (int)slotId });
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Wraps a handle returned by OpenSession. Close and Logout discard the native return code.
        /// Because this is a struct, copies carry the same handle, so closing one copy ends the
        /// session for all of them.
        /// </summary>
        public struct Session
        {
            public uint Id;
            public void Close()
            {
                C_CloseSession(Id);
            }

            /// <summary>
            /// Returns the raw code instead of throwing, e.g. CKR_PIN_INCORRECT or CKR_PIN_LOCKED.
            /// ASCII gives one byte per character, so pin.Length equals the byte count passed as
            /// pinLen. A null pin throws from GetBytes.
            /// </summary>
            public int Login(int type, string pin)
            {
                return C_Login(Id, type, Encoding.ASCII.GetBytes(pin), (uint)pin.Length);
            }

            public void Logout()
            {
                C_Logout(Id);
            }

            /// <summary>
            /// Each Attribute value must be a bool or a boxed int, since any other type fails the
            /// (int) cast. Objects whose attribute reads fail are skipped, and a failed
            /// C_FindObjectsInit yields an empty array.
            /// </summary>
            public Object[] FindObjects(Attribute[] t)
            {
                List<Object> res = new List<Object>();

                CK_ATTRIBUTE[] attributes = new CK_ATTRIBUTE[t.Length];
                for (int i = 0; i < t.Length; i++)
                {
                    // For example, Attribute(CKA_CLASS, CKO_CERTIFICATE) takes the int branch and
                    // becomes the four bytes 01 00 00 00 on a little-endian machine.
                    int value = t[i].value is bool ? 1 : (int)t[i].value;
                    // A CK_BBOOL is one byte and a CK_ULONG four; the template points at a copy of each.
                    byte[] content = t[i].value is bool ? new byte[] { (byte)value } : BitConverter.GetBytes(value);
                    // Each entry gets its own unmanaged buffer, released by the loop at the end of
                    // the method.
                    attributes[i] = new CK_ATTRIBUTE((uint)t[i].type, UnmanagedMemory.Allocate(content.Length), (uint)content.Length);
                    UnmanagedMemory.Write(attributes[i].value, content);
                }

                uint rv = 0;
                if (C_FindObjectsInit(Id, attributes, (uint)attributes.Length) == CKR_OK)
                {
                    uint[] objectId;
                    do
                    {
                        // Fetches one handle per call. The array is recreated and rv reset to 0
                        // each time, so the do-while ends on the first call that reports no
                        // further object.
                        objectId = new uint[1];
                        objectId[0] = 0;
                        rv = 0;
                        if (C_FindObjects(Id, objectId, (uint)objectId.Length, ref rv) == CKR_OK && rv > 0)
                        {
                            // This first pass, with null value pointers, asks only for the byte
                            // lengths of the label and the value.
                            CK_ATTRIBUTE[] objectAttribute = new CK_ATTRIBUTE[2];
                            objectAttribute[0] = new CK_ATTRIBUTE(CKA_LABEL, IntPtr.Zero, 0);
                            objectAttribute[1] = new CK_ATTRIBUTE(CKA_VALUE, IntPtr.Zero, 0);
                            if (C_GetAttributeValue(Id, objectId[0], objectAttribute, (uint)objectAttribute.Length) == CKR_OK)
                            {
                                // Buffers sized to the lengths just returned, which the second
                                // call fills.
                                objectAttribute[0].value = UnmanagedMemory.Allocate((int)objectAttribute[0].valueLen);
                                objectAttribute[1].value = UnmanagedMemory.Allocate((int)objectAttribute[1].valueLen);
                                if (C_GetAttributeValue(Id, objectId[0], objectAttribute, (uint)objectAttribute.Length) == CKR_OK)
                                {
                                    res.Add(new Object(UnmanagedMemory.Read(objectAttribute[0].value, (int)objectAttribute[0].valueLen),
                                                       UnmanagedMemory.Read(objectAttribute[1].value, (int)objectAttribute[1].valueLen)));
                                }
                                // Freed whether or not the second read succeeded, because Read has
                                // already copied the bytes into managed arrays.
                                UnmanagedMemory.Free(ref objectAttribute[0].value);
                                UnmanagedMemory.Free(ref objectAttribute[1].value);
                            }
                        }
                    } while (rv > 0);
                    // Ends the search begun by C_FindObjectsInit. PKCS#11 allows only one active
                    // search per session.
                    C_FindObjectsFinal(Id);
                }

                // Runs whether or not C_FindObjectsInit succeeded, so the template buffers are
                // always released.
                for (int i = 0; i < attributes.Length; i++)
                {
                    UnmanagedMemory.Free(ref attributes[i].value);
                }
                return res.ToArray();
            }
        }

        /// <summary>
        /// Managed copy of CK_SLOT_INFO, with the text fields decoded and trimmed.
        /// </summary>
        public struct SlotInfo
        {
            public string slotDescription;
            public string manufacturerID;
            public int flags;
            public CK_VERSION hardwareVersion;
            public CK_VERSION firmwareVersion;
        }

        /// <summary>
        /// flags is passed through unchanged, e.g. CKF_SERIAL_SESSION | CKF_RW_SESSION = 6. No
        /// application pointer or notify callback is registered.
        /// </summary>
        public static Session OpenSession(Slot slot, int flags)
        {
            uint sessionId;
            int result = C_OpenSession((uint)slot.Id, (uint)flags, IntPtr.Zero, IntPtr.Zero, out sessionId);
            if (result != CKR_OK)
            {
                throw new EPCSNetSignatureException("OpenSession HID USB failed: " + result);
            }
            return new Session() { Id = sessionId };
        }

        /// <summary>
        /// A search criterion for Session.FindObjects, pairing a CKA_ type with a bool or int
        /// value.
        /// </summary>
        public class Attribute
        {
            public int type;
            public object value;

            public Attribute(int type, object value)
            {
                this.type = type;
                this.value = value;
            }
        }

        /// <summary>
        /// Holds the label and value bytes copied out of one token object by FindObjects.
        /// </summary>
        public struct Object
        {
            byte[] label;
            byte[] value;
            public Object(byte[] label, byte[] value)
            {
                this.label = label;
                this.value = value;
            }

            public object Get(Session session, int type)
            {
                // CKA_LABEL returns the label bytes, and every other type returns the value bytes.
                switch (type)
                {
                    case CKA_LABEL:
                        return label;
                    default:
                        return value;
                }
            }
        }

    }
}
