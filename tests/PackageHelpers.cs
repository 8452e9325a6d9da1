using System;
using System.Diagnostics;
using System.IO;
using PrisaRix.Core;

namespace PrisaRix.Tests
{
    /// <summary>
    /// Update packages made at test time: a small managed program (compiled with mcs; Mono runs a
    /// managed .exe that Process.Start is given) that appends its arguments as one line to a
    /// record file, writes a log file where the catalog's AdditionalLogFiles names it, and exits
    /// with the code the test chose; signed with osslsigncode by a self-signed certificate made by
    /// openssl (made once per test run), or left unsigned.
    /// </summary>
    public static class PackageHelpers
    {
        public const string Torritix = "Torritix Inc";
        public const string OtherSigner = "Contoso Software Ltd";
        private static readonly string Dir = Path.Combine(StandIns.Root, "packages");

        public sealed class Package
        {
            public byte[] Bytes;
            public long Size;
            /// <summary>Upper-case hex, as the catalogs' Checksum gives it.</summary>
            public string Sha256;
        }

        /// <summary>
        /// Builds a package that records its arguments in recordFile, writes logFile (unless
        /// null) and exits with exitCode; signed with CN=signer, or unsigned when signer is null.
        /// </summary>
        public static Package Build(int exitCode, string recordFile, string logFile = null, string signer = Torritix)
        {
            string work = Path.Combine(Dir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            string source = Path.Combine(work, "package.cs");
            string exe = Path.Combine(work, "package.exe");
            File.WriteAllText(source,
                "class Package\n{\n    static int Main(string[] args)\n    {\n" +
                "        System.IO.File.AppendAllText(" + Literal(recordFile) + ", string.Join(\" \", args) + \"\\n\");\n" +
                (logFile == null ? "" : "        System.IO.File.WriteAllText(" + Literal(logFile) + ", \"Package log: exit code " + exitCode + "\\n\");\n") +
                "        return " + exitCode + ";\n    }\n}\n");
            Run("mcs", string.Format("-nologo -out:\"{0}\" \"{1}\"", exe, source));

            if (signer != null)
            {
                string signed = Path.Combine(work, "signed.exe");
                Sign(exe, signed, signer);
                exe = signed;
            }
            return new Package { Bytes = File.ReadAllBytes(exe), Size = new FileInfo(exe).Length, Sha256 = EncryptionUtils.Sha256(exe) };
        }

        /// <summary>
        /// Writes the file signed with CN=signer to output.
        /// </summary>
        public static void Sign(string file, string output, string signer = Torritix)
        {
            string cert = Certificate(signer);
            Run("osslsigncode", string.Format("sign -certs \"{0}.crt\" -key \"{0}.key\" -in \"{1}\" -out \"{2}\"", cert, file, output));
        }

        /// <summary>
        /// A self-signed certificate and key for CN=name (name.crt, name.key), made
        /// once per test run.
        /// </summary>
        private static string Certificate(string name)
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, name.Replace(' ', '_'));
            if (!File.Exists(path + ".crt"))
                Run("openssl", string.Format("req -x509 -newkey rsa:2048 -nodes -days 30 -subj \"/CN={0}\" -keyout \"{1}.key\" -out \"{1}.crt\"", name, path));
            return path;
        }

        private static string Literal(string text)
        {
            return "@\"" + text.Replace("\"", "\"\"") + "\"";
        }

        private static void Run(string file, string args)
        {
            var start = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(file + " " + args + " failed: " + output + error.Result);
            }
        }
    }
}
