/*
 * Wraps a native PDF handle. Open throws when native code returns a zero handle, page queries and
 * rendering pass that handle with a page index, and Dispose releases it once and zeroes it.
 */
namespace Torterix.Desktop;

internal sealed class MacPdfDocument : IDisposable
{
    private nint native;

    private MacPdfDocument(nint native) => this.native = native;

    internal static MacPdfDocument Open(byte[] bytes, string? password)
    {
        var value = MacNative.torterix_pdf_open(bytes, bytes.Length, password);
        if (value == 0)
            throw new InvalidDataException("This PDF could not be opened. Check its password.");
        return new(value);
    }

    internal uint PageCount => (uint)MacNative.torterix_pdf_pages(native);

    internal (double Width, double Height) Size(uint page)
    {
        var values = new double[2];
        MacNative.torterix_pdf_size(native, (int)page, values);
        return (values[0], values[1]);
    }

    internal byte[] Render(uint page, int width, int height)
    {
        // Native code returns a pointer and byte length; MacNative.Bytes copies them out, and an
        // empty result counts as a failed render.
        var pointer = MacNative.torterix_pdf_render(native, (int)page, width, height, out var length);
        var bgra = MacNative.Bytes(pointer, length);
        if (bgra.Length == 0)
            throw new InvalidDataException("This PDF page could not be rendered.");
        return bgra;
    }

    public void Dispose()
    {
        if (native != 0)
        {
            MacNative.torterix_pdf_release(native);
            native = 0;
        }
    }
}
