/*
 * Makes GUIDs through the Windows RPC call UuidCreateSequential, falling back to Guid.NewGuid when
 * that call reports a nonzero status.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace AgentDataContracts
{
    static class SequentialGuid
    {
        [DllImport("rpcrt4.dll", SetLastError = true)]
        private static extern int UuidCreateSequential(out Guid guid);
        
        public static Guid NewGuid()
        {
            Guid g;
            int result = UuidCreateSequential(out g);
            // Any nonzero status takes the random path, so callers always get a GUID, though not
            // always a sequential one.
            if (result != 0)
            {
                return Guid.NewGuid();
            }
            else
            {
                return g;
            }
        }
    }
}
