/*
 * Lets the user pick a signing certificate from the current user's personal store, and later turns
 * a stored thumbprint back into that certificate. Both paths start from GetSigningCertificates,
 * which keeps only certificates that carry a private key. SelectCertificate shows those in a
 * single-selection dialog and returns the chosen thumbprint. GetPDFSigningCertificate matches
 * Globals.PDFSignCertificate against a fresh scan of the store. The thumbprint string is the only
 * value passed between the two paths.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Bridelor
{
    public static class Certificates
    {
        /// <summary>
        /// Any failure while opening or reading the store is swallowed. Callers then get an empty
        /// collection, or the certificates added before the failure, and never an exception.
        /// </summary>
        private static X509Certificate2Collection GetSigningCertificates()
        {
            X509Certificate2Collection certs = new X509Certificate2Collection();
            try
            {
                // open up personal certs. just search for stuff we can sign with: use same store as ClickOnce
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // OpenExistingOnly makes Open throw instead of creating the store when it does not
                // exist, and the catch below turns that into an empty result.
                store.Open(OpenFlags.OpenExistingOnly);
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    //
                    // must have private key to be used to sign.
                    //
                    if (cert.HasPrivateKey)
                    {
                        certs.Add(cert);
                    }
                }
            }
            catch
            {
                // ignore any exceptions, return the empty list
            }
            return certs;
        }

        /// <summary>
        /// Returns null when there is nothing to choose, when the dialog throws, or when the user
        /// cancels. Otherwise it returns the thumbprint of the one certificate picked.
        /// </summary>
        static public string SelectCertificate()
        {
            X509Certificate2Collection usable_certs = GetSigningCertificates();

            if (usable_certs.Count < 1)
            {
                return null;
            }

            //
            // Show UI
            //
            X509Certificate2Collection signing_certs = null;
            try
            {
                signing_certs = X509Certificate2UI.SelectFromCollection(usable_certs,                                                           // which certs to show
                                                                        UILocalization.GetString("S.Report.CertSelect.Title", false),       // UI memeberstring
                                                                        UILocalization.GetString("S.Report.CertSelect.Message", false),     // UI memeberstring
                                                                        X509SelectionFlag.SingleSelection);                                 // only 1 can be picked

            }
            catch
            {

            }
            if (signing_certs == null || signing_certs.Count < 1)
            {
                return null;
            }

            // return thumbprint
            return signing_certs[0].Thumbprint;
        }

        private static X509Certificate2 FindMatchingCertificate(string Thumbprint)
        {
            X509Certificate2Collection usable_certs = GetSigningCertificates();
            // A null or empty thumbprint returns null without comparing, as does a store with no
            // usable certificates.
            if (usable_certs.Count < 1 || string.IsNullOrEmpty(Thumbprint))
            {
                return null;
            }

            foreach (X509Certificate2 cert in usable_certs)
            {
                // Plain string equality, so the stored thumbprint must match exactly, including
                // letter case, to be found.
                if (cert.Thumbprint == Thumbprint)
                {
                    return cert;
                }
            }

            return null;
        }

        /*
         * Find matching cert or NULL
         */
        public static X509Certificate2 GetPDFSigningCertificate()
        {
            return FindMatchingCertificate(Globals.PDFSignCertificate); ;
        }
    }
}
