// Plays the native host: WrapperHost CONFIG, then one command a line, each calling one Module1 function.
using System;
using System.Globalization;
using System.Runtime.InteropServices;

static unsafe class WrapperHost
{
    /// <summary>
    /// The wrapper block that every Module1 call receives; Main sets it once.
    /// </summary>
    static COPCUAWrapperImp* t;
    /// <summary>
    /// One VARIANT buffer reused by every command: each V call overwrites it, so a value must be
    /// handed on before the next V call.
    /// </summary>
    static tagVARIANT* v = (tagVARIANT*)Marshal.AllocHGlobal(24);
    const ushort Good = 0xC0;
    const string Usage = "commands: tag NAME VALUE [writable] | set ID VALUE | stamp ID VALUE | remove ID | prop ID NAME VALUE"
        + " | export SRC DEST | view FILE | trust SRC DEST | same A B | valid FILE | sessions | empty line: quit";

    static void Main(string[] args)
    {
        // Laid out like COPCUAWrapperImp and zeroed, so the configuration path pointer at offset
        // 12 starts null.
        byte* m = (byte*)Marshal.AllocHGlobal(24);
        for (int i = 0; i < 24; i++) m[i] = 0;
        *(int*)(m + 8) = GCHandle.ToIntPtr(GCHandle.Alloc(null)).ToInt32();
        t = (COPCUAWrapperImp*)m;
        // args[0] is the configuration path, pinned while Initialize runs.
        fixed (char* p = args[0]) Console.WriteLine("Initialize: " + Module1.Initialize(t, p));
        Console.WriteLine("StartServer: " + Module1.StartServer(t));
        Console.WriteLine("StartReceiveClientConnection: " + Module1.StartReceiveClientConnection(t));
        string line;
        // An empty line, or end of input where ReadLine gives null, ends the loop.
        while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            Console.WriteLine(Run(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
        Module1.StopServer(t);
        Module1.FreeServerHandle(&t->m_server);
    }

    // A number becomes a double, anything else a string, in the one VARIANT buffer.
    static tagVARIANT* V(string s)
    {
        // The invariant culture makes "1.5" a double on any machine; "abc" stays a string.
        object o = double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (object)d : s;
        Marshal.GetNativeVariantForObject(o, (IntPtr)v);
        return v;
    }

    static string Run(string[] a)
    {
        if (a.Length == 0) return Usage;
        // Missing arguments become empty strings so the fixed statement always has text to pin.
        string s1 = a.Length > 1 ? a[1] : "", s2 = a.Length > 2 ? a[2] : "";
        // The case key is the command joined with the word count: "tag X 5" splits into 3 words
        // and gives "tag3"; a wrong count falls through to Usage.
        fixed (char* x = s1, y = s2)
            switch (a[0] + a.Length)
            {
                case "tag3":
                case "tag4":
                    // Only a literal fourth word "writable" makes the tag writable; "tag X 5 ro"
                    // gives a read-only tag.
                    char* r = Module1.CreateTag(t, x, V(s2), Good, a.Length == 4 && a[3] == "writable" ? 1 : 0);
                    string id = new string(r);
                    // The id comes back in HGlobal memory, so it is copied into a string before
                    // being freed.
                    Marshal.FreeHGlobal((IntPtr)r);
                    return id;
                case "set3": return "UpdateTag: " + Module1.UpdateTag(t, x, V(s2), Good);
                case "stamp3":
                    long now = DateTime.UtcNow.ToFileTimeUtc();
                    // Splits the 64-bit file time into the two 32-bit halves that
                    // UpdateTagWithTimestamp joins again.
                    var ft = new _FILETIME { dwLowDateTime = (uint)now, dwHighDateTime = (uint)(now >> 32) };
                    return "UpdateTagWithTimestamp: " + Module1.UpdateTagWithTimestamp(t, x, V(s2), Good, ft);
                case "remove2": return "RemoveTag: " + Module1.RemoveTag(t, x);
                case "prop4": return "SetTagProperty: " + Module1.SetTagProperty(t, x, y, V(a[3]));
                case "export3": return "ExportCertificate: " + Module1.ExportCertificate(t, x, y);
                case "view2": return "ViewCertificate: " + Module1.ViewCertificate(t, x);
                case "trust3": return "TrustCertificate: " + Module1.TrustCertificate(t, x, y);
                case "same3": return "IsTheSameCertificate: " + Module1.IsTheSameCertificate(t, x, y);
                case "valid2": return "IsValidCertificate: " + Module1.IsValidCertificate(t, x);
                case "sessions1": return "GetSessionCount: " + Module1.GetSessionCount(t);
                default: return Usage;
            }
    }
}
