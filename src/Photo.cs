/*
 * Declares Photo, a plain holder that pairs a Source string with JPEG image bytes; it has no
 * behaviour, so callers fill and read both fields directly.
 */
using System.Collections.Generic;using System.ComponentModel;using System.Drawing;
using System.IO;using System.Linq;using System.Media;
using System.Runtime.CompilerServices;using System.Runtime.InteropServices;
using System.Security.Cryptography;using System.Text;using System.Text.RegularExpressions;
using Windows.Media.Ocr;using Windows.Graphics.Imaging;
using System.Windows;using System.Windows.Input;using System.Windows.Controls;using System.Windows.Media;using System.Windows.Media.Imaging;
namespace Wizytownik
{
 internal sealed class Photo{internal string Source;internal byte[] Jpeg;}
}
