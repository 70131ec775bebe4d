/*
 * Loads a certificate from an embedded resource and adds it to the current user's trusted root
 * store, unless one with the same thumbprint is already there. It then reports success or failure
 * to a web service over HTTPS, together with the USERNAME and SERIAL variables. The two stages are
 * independent: any exception while installing only marks the Result failed, and a failing report
 * only logs a warning without changing the Result returned.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using MELDEMEX.Core;
using MELDEMEX.Support;
using MELDEMEX.Tools;

namespace MELDEMEX.Actions.Computer
{
    /// <summary>
    /// Installs the root certificate CyveLia needs into the current user's trusted root store and
    /// reports the outcome to the reporting service.
    /// </summary>
    class InstallRequiredCertificates : ActionBase
    {
        private const string CertificateResource = "MELDEMEX.Embedded_Resources.CyveLiaRoot.cer";

        public InstallRequiredCertificates()
            : base("Install Required Certificates", "Installs the certificates CyveLia needs for its secure connections into the user's Trusted Root Certification Authorities store.")
        {
        }

        protected override Result perform(DoWorkEventArgs e)
        {
            Result result = new Result();
            try
            {
                X509Certificate2 certificate;
                // The resource is copied into a byte array because the X509Certificate2
                // constructor used here takes bytes.
                using (Stream resource = MELDEMEXTools.GetResource(CertificateResource))
                using (MemoryStream data = new MemoryStream())
                {
                    resource.CopyTo(data);
                    certificate = new X509Certificate2(data.ToArray());
                }
                RichLogger.Info("Certificate: " + certificate.Subject, true, TextPosition.Left);
                X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                try
                {
                    // Matching is by thumbprint, so the same certificate is never added twice;
                    // passing false for validOnly means expired or untrusted copies count too.
                    if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0)
                    {
                        result.Status = "Certificate already installed";
                    }
                    else
                    {
                        store.Add(certificate);
                        result.Status = "Certificate installed";
                    }
                }
                finally
                {
                    // Close runs in finally, so the store is released even when Find or Add
                    // throws, and that exception still reaches the outer catch.
                    store.Close();
                }
                // Success is set only after the store work completes, so any earlier exception
                // leaves it false.
                result.Success = true;
                RichLogger.Success(result.Status, true, TextPosition.Right);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Status = "Unable to install the certificate";
                RichLogger.Error(result.Status + ": " + ex.Message, true, TextPosition.Right);
            }
            Background.ReportProgress(70);

            try
            {
                WSHttpBinding binding = new WSHttpBinding();
                binding.Security.Mode = SecurityMode.Transport;
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                MeldemexReportingServiceClient client = new MeldemexReportingServiceClient(binding, new EndpointAddress("https://support.vendor.example/WebService/MELDEMEX/MeldemexReportingService.svc"));
                // Indexing Variables throws KeyNotFoundException if USERNAME or SERIAL was never
                // set; that is caught below as a reporting failure.
                client.LogCertificateInfo(Program.Variables["USERNAME"], Program.Variables["SERIAL"], result.Success);
                // Close is reached only after a successful call; an exception from the call skips
                // it.
                client.Close();
            }
            catch (Exception)
            {
                RichLogger.Warn("Unable to report the result to CyveLia", true, TextPosition.Right);
            }
            Background.ReportProgress(100);
            return result;
        }
    }
}
