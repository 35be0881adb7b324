/*
 * Runs the Debian programs that the OCR and PDF stand-ins hand their work to (tesseract,
 * pdfinfo, pdftoppm), compiled off Windows only.
 */
using System.Diagnostics;
using System.IO;

namespace Windows
{
    internal static class Tool
    {
        /// <summary>
        /// Returns the program's standard output; a non-zero exit throws with its error output.
        /// </summary>
        internal static byte[] Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            using (var output = new MemoryStream())
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidDataException(program + ": " + error.Result.Trim());
                return output.ToArray();
            }
        }
    }
}
