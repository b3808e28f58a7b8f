// Stand-in for System.Security's X509Certificate2UI (Mono's throws NotImplementedException).
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        /// <summary>
        /// Shows six fields in a plain text form instead of the Windows certificate dialog.
        /// </summary>
        public static void DisplayCertificate(X509Certificate2 certificate)
        {
            var c = certificate;
            var box = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false };
            box.Text = "Subject: " + c.Subject + "\r\nIssuer: " + c.Issuer + "\r\nSerial number: " + c.SerialNumber
                + "\r\nValid from: " + c.NotBefore + "\r\nValid to: " + c.NotAfter + "\r\nThumbprint: " + c.Thumbprint;
            using (var f = new Form { Text = "Certificate", Width = 500, Height = 250 })
            {
                f.Controls.Add(box);
                f.ShowDialog();
            }
        }
    }
}
