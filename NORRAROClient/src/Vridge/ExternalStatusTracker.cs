/*
 * Publishes a running flag and a length-prefixed byte blob into a named shared memory section so
 * other processes can read them. Both setters create or open the mapping and its view on first
 * use, and they share the static mapping and accessor. Dispose clears the flag before releasing
 * both.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;
using System.Security.Principal;
using NORRAROClient.Helpers;

namespace NORRAROClient.Vridge {
    static class ExternalStatusTracker {

        /// <summary>
        /// Another process must open the mapping under this same name to see the values written
        /// here.
        /// </summary>
        static readonly String mmfFilename = "vridgeActiveMmf1";

        static MemoryMappedFile memoryMappedFile = null;
        static MemoryMappedViewAccessor mmAccessor = null;

        static readonly long Size = 4101; // 1(Running)+4(Services data size)+4096(Services data)

        public static void SetStatus(bool value) {
            try {
                InitializeMmf();
                mmAccessor?.Write(0, value);
            } catch (Exception e) {
                Logger.Error("Cannot write to status mmf. ", e);
            }
        }

        public static void SetServicesData(byte[] array) {
            try {
                InitializeMmf();
                // The length goes at offset 1 as a 4-byte int and the bytes follow at offset 5, so
                // a reader takes the length first. A null array throws on Length, and the error is
                // only logged.
                mmAccessor?.Write(1, array.Length);
                mmAccessor?.WriteArray(5, array, 0, array.Length);
            } catch (Exception e) {
                Logger.Error("Cannot write to status mmf. ", e);
            }
        }

        static void InitializeMmf() {
            if(memoryMappedFile == null) {
                MemoryMappedFileSecurity memoryMappedFileSecurity = new MemoryMappedFileSecurity();
                // Granting full control to the world SID lets processes under other accounts open
                // the mapping.
                memoryMappedFileSecurity.AddAccessRule(
                    new AccessRule<MemoryMappedFileRights>(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        MemoryMappedFileRights.FullControl,
                        AccessControlType.Allow
                    )
                );

                // CreateOrOpen reuses an existing section of this name instead of failing, so
                // whichever process comes first creates it.
                memoryMappedFile = MemoryMappedFile.CreateOrOpen(mmfFilename, Size, MemoryMappedFileAccess.ReadWrite, MemoryMappedFileOptions.None, memoryMappedFileSecurity, HandleInheritability.Inheritable);
            }
            if(mmAccessor == null) {
                mmAccessor = memoryMappedFile.CreateViewAccessor();
            }
        }

        public static void Dispose() {
            ExternalStatusTracker.SetStatus(false);
            memoryMappedFile?.Dispose();
            mmAccessor?.Dispose();
        }

    }
}
