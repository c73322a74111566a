/*
 * Loads WinIo64.dll's native functions and exposes three of them through public delegate fields.
 * Those fields are set only by a successful Initial and cleared by Dispose, so a null delegate
 * means the driver is not initialised. Initial must run first: InitializeWinIo is called before
 * any delegate is bound.
 */
using System;
using System.Runtime.InteropServices;

namespace AppService
{
    // The WinIo driver's native library, reaching physical memory and I/O ports.
    public static unsafe class WinIo
    {
        /// <summary>
        /// Each delegate type has the same signature as its native import, so callers reach the
        /// driver only through these fields.
        /// </summary>
        public delegate bool GetPhysLongType(UIntPtr physAddr, uint* physVal);
        public delegate bool SetPhysLongType(UIntPtr physAddr, uint physVal);
        public delegate bool SetPortValType(ushort portAddr, uint portVal, byte size);

        // Bound by Initial, and null until the driver is initialised.
        public static GetPhysLongType GetPhysLongDelegate;
        public static SetPhysLongType SetPhysLongDelegate;
        public static SetPortValType SetPortValDelegate;

        [DllImport("WinIo64.dll")]
        private static extern bool InitializeWinIo();

        [DllImport("WinIo64.dll")]
        private static extern void ShutdownWinIo();

        [DllImport("WinIo64.dll")]
        private static extern bool GetPhysLong(UIntPtr physAddr, uint* physVal);

        [DllImport("WinIo64.dll")]
        private static extern bool SetPhysLong(UIntPtr physAddr, uint physVal);

        [DllImport("WinIo64.dll")]
        private static extern bool SetPortVal(ushort portAddr, uint portVal, byte size);

        public static bool Initial()
        {
            // On a false return nothing is bound, and the delegates keep their earlier values,
            // which are null on a first call.
            if (!InitializeWinIo())
                return false;
            GetPhysLongDelegate = GetPhysLong;
            SetPhysLongDelegate = SetPhysLong;
            SetPortValDelegate = SetPortVal;
            return true;
        }

        public static void Dispose()
        {
            // The delegates are cleared before ShutdownWinIo runs, and the shutdown is called even
            // after a failed Initial.
            GetPhysLongDelegate = null;
            SetPhysLongDelegate = null;
            SetPortValDelegate = null;
            ShutdownWinIo();
        }
    }
}
