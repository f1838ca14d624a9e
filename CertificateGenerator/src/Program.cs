/*
 * Runs one provisioning pass: it makes sure a nested directory under the common application data
 * folder exists and creates a random 20-character passphrase. CertificateGenerator then writes
 * client.pfx into the temp folder, using the CA files stored next to the executable. Finally the
 * bundle, the passphrase, the CA certificate and the DH parameters are placed in that directory.
 * Each target has its read-only attribute cleared first, because overwriting copies and
 * File.WriteAllText fail on read-only files. Any exception deletes the temp outputs, prints the
 * message and ends the process with exit code -1.
 */
using System;
using System.IO;
using System.Reflection;
using OpenSSL.X509;
using OpenSSL.Core;
using OpenSSL.Crypto;
using CertificateGenerator;
namespace CertificateGenerator
{
    class Program
    {
        static void Main(string[] args)
        {
            // Folder of the executable; cacert.pem, cakey.pem and the shipped dhparam.pem are read
            // from here.
            string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string pathOfCommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string pathOfTemp = Path.GetTempPath();
            // With this false, the dhparam.pem shipped beside the executable is deployed instead
            // of new parameters; the catch block checks the same flag before deleting a temp
            // dhparam.pem.
            bool generateDHKey = false;

            try
            {
                // Creates the three directory levels from the outermost inward, each only when it
                // is missing.
                if (!(Directory.Exists(Path.Combine(pathOfCommonData, "Pritatro\\ARSDataAdmin\\Pritatro Default Certificate"))))
                {
                    if (!(Directory.Exists(Path.Combine(pathOfCommonData, "Pritatro\\ARSDataAdmin"))))
                    {
                        if (!(Directory.Exists(Path.Combine(pathOfCommonData, "Pritatro"))))
                            Directory.CreateDirectory(Path.Combine(pathOfCommonData, "Pritatro"));
                        Directory.CreateDirectory(Path.Combine(pathOfCommonData, "Pritatro\\ARSDataAdmin"));
                    }
                    Directory.CreateDirectory(Path.Combine(pathOfCommonData, "Pritatro\\ARSDataAdmin\\Pritatro Default Certificate"));
                }

                // Generate a password which is used to encrypt the client certificate
                string sPassPhrase = PasswordGenerator.GenerateValidPassword(20);
                // Outputs go to the temp folder first and are copied into the target directory
                // later; 20 is the certificate lifetime in years.
                CertificateGenerator certGen = new CertificateGenerator("<CA_KEY_PASSWORD>",
                                                                        sPassPhrase,
                                                                        Path.Combine(currentPath, "cacert.pem"),
                                                                        Path.Combine(currentPath, "cakey.pem"),
                                                                        Path.Combine(pathOfTemp, "client.pfx"),
                                                                        Path.Combine(pathOfTemp, "dhparam.pem"),
                                                                        20);
                // If this throws, the catch block removes any partly written temp client.pfx.
                certGen.generateCerts();
                if (generateDHKey)
                {
                    // Generate the Diffie Helman key
                    certGen.generateDHkey();
                }

                // Move the client.pfx to the Master data directory
                string pfxDeployPath = Path.Combine(Path.Combine(pathOfCommonData, "Pritatro\\ARSDataAdmin\\Pritatro Default Certificate"), "client.pfx");
                // An existing read-only target is reset to Normal so the overwriting copy below
                // can replace it.
                if(File.Exists(pfxDeployPath)
                   && ((File.GetAttributes(pfxDeployPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly))
                {
                    File.SetAttributes(pfxDeployPath, FileAttributes.Normal);
                }
                // The temp file is deleted only after the copy succeeds; if the copy fails, the
                // catch block deletes it instead.
                File.Copy(Path.Combine(pathOfTemp, "client.pfx"), pfxDeployPath, true);
                File.Delete(Path.Combine(pathOfTemp, "client.pfx"));

                // Save the certificate' passphrase which is used to encrypt client.pfx
                string pwdFilePath = Path.Combine(Path.Combine(pathOfCommonData, "Pritatro\\ARSDataAdmin\\Pritatro Default Certificate"), "clientPassphrase.pfx.passwd");
                // Same read-only reset as above, this time for the passphrase file.
                if (File.Exists(pwdFilePath)
                    && ((File.GetAttributes(pwdFilePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly))
                {
                    File.SetAttributes(pwdFilePath, FileAttributes.Normal);
                }
                // The passphrase is stored as plain text because consumers need it to open
                // client.pfx, in a file that is made anew so that only its owner may read it.
                if (!OperatingSystem.IsWindows())
                {
                    // The delete must come first: CreateNew fails on an existing file, and
                    // UnixCreateMode applies only when a file is created. File.Delete does nothing
                    // when the file is absent.
                    File.Delete(pwdFilePath);
                    new FileStream(pwdFilePath, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }).Dispose();
                }
                // Writes into the file created above, so on Unix its owner-only mode is kept; the
                // passphrase is written without a trailing newline.
                File.WriteAllText(pwdFilePath, sPassPhrase);

                // Copy the cacert.pem to the Master data directory
                string caCertDeployPath = Path.Combine(Path.Combine(pathOfCommonData, "Pritatro\\ARSDataAdmin\\Pritatro Default Certificate"), "cacert.pem");
                if (File.Exists(caCertDeployPath)
                   && ((File.GetAttributes(caCertDeployPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly))
                {
                    File.SetAttributes(caCertDeployPath, FileAttributes.Normal);
                }
                // Only the CA certificate is deployed; cakey.pem stays beside the executable.
                File.Copy(Path.Combine(currentPath, "cacert.pem"), caCertDeployPath, true);

                // Save the Diffie Hellman parameters
                string dhkeyPath = Path.Combine(Path.Combine(pathOfCommonData, "Pritatro\\ARSDataAdmin\\Pritatro Default Certificate"), "dhparam.pem");
                // Same read-only reset as above, this time for the DH parameter file.
                if (File.Exists(dhkeyPath)
                   && ((File.GetAttributes(dhkeyPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly))
                {
                    File.SetAttributes(dhkeyPath, FileAttributes.Normal);
                }
                if(generateDHKey)
                {
                    File.Copy(Path.Combine(pathOfTemp, "dhparam.pem"), dhkeyPath, true);
                    File.Delete(Path.Combine(pathOfTemp, "dhparam.pem"));
                }
                else
                {
                    // Copies the parameters shipped beside the executable, overwriting any earlier
                    // file.
                    File.Copy(Path.Combine(currentPath, "dhparam.pem"), dhkeyPath, true);
                }

                Console.WriteLine("Success: Certs generating succeeded.");
            }
            catch (Exception e)
            {
                // Cleans up only the temp copies; files already deployed to the target directory
                // are left in place.
                if (File.Exists(Path.Combine(pathOfTemp, "client.pfx")))
                {
                    File.Delete(Path.Combine(pathOfTemp, "client.pfx"));
                }
                if (generateDHKey && File.Exists(Path.Combine(pathOfTemp, "dhparam.pem")))
                {
                    File.Delete(Path.Combine(pathOfTemp, "dhparam.pem"));
                }
                Console.WriteLine("Error: Certs Secure keys not generated. " + e.Message);
                // A nonzero exit code tells the calling process that provisioning failed.
                Environment.Exit(-1);
            }
        }
    }
}
