using System.Security.Cryptography.X509Certificates;

namespace EvteFen.RemoteService;

/// <summary>
/// Who signed a file: the subject's common name, organization and country, read only after the
/// operating system has verified the file's signature.
/// </summary>
internal sealed record Signer(string CommonName, string Organization, string Country)
{
    /// <summary>
    /// The signer of the file, or null when the file carries no valid signature or its certificate
    /// has no common name.
    /// </summary>
    public static Signer? Of(string path)
    {
        try
        {
            // The signature is verified first; only a clean verdict reads the certificate.
            if (WinTrust.Verify(path) != 0)
            {
                return null;
            }

            var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            try
            {
                string? name = null, org = null, country = null;
                foreach (var part in certificate.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true))
                {
                    // Multi-valued name parts are skipped, so a name with several attributes in
                    // one part yields no common name from that part.
                    if (part.HasMultipleElements)
                    {
                        continue;
                    }

                    var value = part.GetSingleElementValue();
                    switch (part.GetSingleElementType().Value)
                    {
                        // The OIDs are commonName, organizationName and countryName.
                        case "2.5.4.3": name = value; break;
                        case "2.5.4.10": org = value; break;
                        case "2.5.4.6": country = value; break;
                    }
                }

                // A missing organization or country becomes an empty string, so two signers both
                // lacking it compare equal.
                return string.IsNullOrWhiteSpace(name) ? null : new Signer(name.Trim(), (org ?? string.Empty).Trim(), (country ?? string.Empty).Trim());
            }
            finally
            {
                certificate.Dispose();
            }
        }
        catch (Exception)
        {
            // The certificate could not be read or the file is not signed at all.
            return null;
        }
    }

    /// <summary>
    /// Authenticode verification through WinVerifyTrust, in process.
    /// </summary>
    private static class WinTrust
    {
        private struct FileInfo
        {
            public uint StructSize;
            public nint FilePath;
            public nint FileHandle;
            public nint KnownSubject;
        }

        // WINTRUST_DATA: every field of the native layout is declared, including the ones this
        // check never sets.
        private struct Data
        {
            public uint StructSize;
            public nint PolicyCallbackData;
            public nint SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public nint File;
            public uint StateAction;
            public nint StateData;
            public nint UrlReference;
            public uint ProvFlags;
            public uint UiContext;
            public nint SignatureSettings;
        }

        /// <summary>
        /// WINTRUST_ACTION_GENERIC_VERIFY_V2, the standard Authenticode policy.
        /// </summary>
        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// INVALID_HANDLE_VALUE as the window means no interactive user, so no dialog can appear
        /// from a service.
        /// </summary>
        private static readonly nint NoInteractiveUser = new(-1);

        [System.Runtime.InteropServices.DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
        private static extern int WinVerifyTrust(nint window, ref Guid action, ref Data data);

        /// <summary>0 on a clean verdict, otherwise the operating system's own verdict code.</summary>
        public static int Verify(string path)
        {
            var filePath = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(path);
            var info = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf<FileInfo>());
            try
            {
                System.Runtime.InteropServices.Marshal.StructureToPtr(new FileInfo { StructSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<FileInfo>(), FilePath = filePath }, info, false);
                var data = new Data
                {
                    StructSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<Data>(),
                    UiChoice = 2, // WTD_UI_NONE
                    RevocationChecks = 0, // WTD_REVOKE_NONE
                    UnionChoice = 1, // WTD_CHOICE_FILE
                    File = info,
                    StateAction = 1, // WTD_STATEACTION_VERIFY
                    ProvFlags = 4112, // WTD_CACHE_ONLY_URL_RETRIEVAL | WTD_REVOCATION_CHECK_NONE
                };
                var action = GenericVerifyV2;
                // Revocation is not checked and URL retrieval is cache only, so the verdict does
                // not wait on the network.
                var verdict = WinVerifyTrust(NoInteractiveUser, ref action, ref data);
                data.StateAction = 2; // WTD_STATEACTION_CLOSE: the verdict does not free the state on its own.
                WinVerifyTrust(NoInteractiveUser, ref action, ref data);
                // Any nonzero verdict, including an unsigned file or an untrusted chain, makes Of
                // return null.
                return verdict;
            }
            finally
            {
                // The path and the struct are freed only after the close call, because both calls
                // read them.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(info);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(filePath);
            }
        }
    }
}
