/*
 * Declares Photo, a plain holder that pairs a Source string with JPEG image bytes; it has no
 * behaviour, so callers fill and read both fields directly.
 */
namespace Wizytownik
{
 internal sealed class Photo{internal string Source;internal byte[] Jpeg;}
}
