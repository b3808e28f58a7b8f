/*
 * Tests Module1's certificate functions against real certificate files that the openssl
 * command-line tool writes into the Host's directory. Certificates.Make runs openssl twice for
 * each name, once for a self-signed PEM certificate and once for its DER copy, and fails the test
 * if openssl exits with a non-zero code. xUnit builds a new CertificateTests, and so a new Host,
 * for each test and disposes it afterwards. The helpers pass raw pointers to the strings'
 * characters, and most checks compare the returned integer with the code each case expects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Xunit;

internal static class Certificates
{
    /// <summary>Makes a self-signed certificate with openssl: returns its PEM file; PEM + ".der" is its DER copy.</summary>
    public static string Make(string dir, string name)
    {
        string pem = Path.Combine(dir, name + ".pem");
        // -nodes leaves the key unencrypted, so openssl asks for no passphrase; the key is written
        // next to the PEM as PEM + ".key", and -days 2 keeps the certificate valid for two days.
        Run($"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN={name} -keyout {pem}.key -out {pem}");
        Run($"x509 -in {pem} -outform DER -out {pem}.der");
        return pem;
    }

    private static void Run(string arguments)
    {
        var start = new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true };
        using (Process process = Process.Start(start))
        {
            // Standard error is read to its end before WaitForExit, so a full pipe cannot stall
            // openssl; the text itself is dropped.
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }
}

public unsafe class CertificateTests : IDisposable
{
    private readonly Host m_host = new Host();

    public void Dispose() => m_host.Dispose();

    private string Make(string name) => Certificates.Make(m_host.Dir, name);
    private string File_(string name) => Path.Combine(m_host.Dir, name);

    private int Call(Func<IntPtr, IntPtr, int> call, string a, string b = "")
    {
        // The pointers are valid only inside the fixed statement, so the callee must not keep them
        // after it returns; b defaults to "" for the one-argument functions, which ignore it.
        fixed (char* pa = a) fixed (char* pb = b) return call((IntPtr)pa, (IntPtr)pb);
    }

    /// <summary>
    /// Each lambda casts the IntPtr back to char*, because a pointer type cannot be a generic
    /// argument of Func.
    /// </summary>
    private int Export(string a, string b) => Call((x, y) => Module1.ExportCertificate(m_host.T, (char*)x, (char*)y), a, b);
    private int View(string a) => Call((x, y) => Module1.ViewCertificate(m_host.T, (char*)x), a);
    private int Trust(string a, string b) => Call((x, y) => Module1.TrustCertificate(m_host.T, (char*)x, (char*)y), a, b);
    private int Same(string a, string b) => Call((x, y) => Module1.IsTheSameCertificate(m_host.T, (char*)x, (char*)y), a, b);
    private int Valid(string a) => Call((x, y) => Module1.IsValidCertificate(m_host.T, (char*)x), a);

    [Fact]
    public void ExportCertificate_WritesDerFromPemOrDer()
    {
        string pem = Make("a"), der = Make("b") + ".der", dest = File_("out.der");
        // The destination first holds longer text, so the full-byte comparisons below fail if the
        // export leaves any old bytes after the new content.
        File.WriteAllText(dest, "old content that is longer than nothing");
        Assert.Equal(0, Export(pem, dest));
        // RawData is the DER encoding, so PEM input must be converted, and DER input must come out
        // byte for byte.
        Assert.Equal(new X509Certificate2(pem).RawData, File.ReadAllBytes(dest));
        Assert.Equal(0, Export(der, dest));
        Assert.Equal(File.ReadAllBytes(der), File.ReadAllBytes(dest));
    }

    [Fact]
    public void ViewCertificate_ShowsTheCertificateInADialog()
    {
        string shown = null;
        // A second thread polls every 50 ms, at most 200 times (about 10 seconds), for an open
        // form, records its controls' text and closes it, so the View call can return; setting
        // shown ends the loop.
        var closer = new Thread(() =>
        {
            for (int i = 0; i < 200 && shown == null; i++)
            {
                Thread.Sleep(50);
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault();
                // Invoke runs the read and the Close on the thread that owns the form, as Windows
                // Forms requires.
                form?.Invoke((Action)(() =>
                {
                    shown = string.Join("\n", form.Controls.Cast<Control>().Select(c => c.Text));
                    form.Close();
                }));
            }
        });
        closer.Start();
        Assert.Equal(0, View(Make("viewed")));
        closer.Join();
        Assert.Contains("CN=viewed", shown);

        File.WriteAllText(File_("junk.pem"), "not a certificate");
        // A file that is not a certificate must give this negative code rather than 0 or an
        // exception.
        Assert.Equal(-2147467259, View(File_("junk.pem")));
    }

    [Fact]
    public void TrustCertificate_CopiesButKeepsAnExistingFile()
    {
        string pem = Make("a"), dest = File_("trusted.pem");
        Assert.Equal(0, Trust(pem, dest));
        Assert.Equal(File.ReadAllBytes(pem), File.ReadAllBytes(dest));
        File.WriteAllText(dest, "kept");
        // An existing destination is left untouched, and the call reports the same failure code as
        // an unreadable certificate.
        Assert.Equal(-2147467259, Trust(pem, dest));
        Assert.Equal("kept", File.ReadAllText(dest));
    }

    [Fact]
    public void IsTheSameCertificate_ComparesCertificates()
    {
        string pem = Make("a");
        // A PEM file and its DER copy count as the same certificate, so matching ignores the file
        // encoding; a missing file gives 0 rather than an error code.
        Assert.Equal(1, Same(pem, pem + ".der"));
        Assert.Equal(0, Same(pem, Make("b")));
        Assert.Equal(0, Same(pem, File_("missing.pem")));
    }

    [Fact]
    public void IsValidCertificate_LoadsTheFile()
    {
        Assert.Equal(1, Valid(Make("a")));
        // A missing or unreadable file gives 0, the same as an invalid certificate.
        Assert.Equal(0, Valid(File_("missing.pem")));
        File.WriteAllText(File_("junk.pem"), "not a certificate");
        Assert.Equal(0, Valid(File_("junk.pem")));
    }
}
