/*
 * Declares the P/Invoke entry points of a native bridge library and two helpers that turn the
 * library's returned memory into managed values. Functions that hand memory back return a pointer,
 * with an out length for byte buffers. Callers pass that pointer to Bytes or Text, which copy the
 * data and then call torterix_free on it, so each returned pointer should go through exactly one
 * of them. Object handles such as players, recorders, documents and views are separate: the
 * library has its own release and stop functions for those. Delegates given to the library as
 * callbacks are not kept alive by the marshaler, so the caller must hold a reference for as long
 * as the library may call back.
 */
using System.Runtime.InteropServices;

namespace Torterix.Desktop;

/// <summary>
/// The entry points of the macOS bridge library (torterix-macos: AppKit, AVFoundation, PDFKit, pasteboard,
/// printing, microphone and window state). The library ships only with the Mac app; callers reach it on
/// macOS paths. Handles are native object pointers, 0 meaning failure; int results of 0 mean false.
/// </summary>
internal static class MacNative
{
    /// <summary>
    /// DllImport binds lazily. A missing library therefore surfaces as a DllNotFoundException on
    /// the first call into it, not when the class loads, which lets other systems use this type
    /// without the library as long as they never call it.
    /// </summary>
    private const string Library = "torterix-macos";

    /// <summary>Native notification callback; the meaning of the value depends on the source.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void Callback(int value);

    /// <summary>
    /// Copies a buffer the library returned and frees it with the library, as Core's PlatformProtection does
    /// with its strings; a null buffer or a length below 1 gives an empty array.
    /// </summary>
    internal static byte[] Bytes(nint pointer, int length)
    {
        // A zero pointer returns before the try block, so torterix_free is never called with zero.
        if (pointer == 0) return [];
        try
        {
            // The length check sits inside the try so that a non-null buffer is still freed when
            // it is reported as empty or negative. For example, pointer p with length 0 gives an
            // empty array, and p is still freed.
            if (length <= 0) return [];
            var bytes = new byte[length];
            // Marshal.Copy reads exactly length bytes from native memory, so the reported length
            // must not exceed what the library allocated.
            Marshal.Copy(pointer, bytes, 0, length);
            return bytes;
        }
        finally { torterix_free(pointer); }
    }

    /// <summary>Copies a UTF-8 string the library returned and frees it; a null pointer gives an empty string.</summary>
    internal static string Text(nint pointer)
    {
        if (pointer == 0) return "";
        // PtrToStringUTF8 reads up to the first zero byte and copies into managed memory before
        // the finally frees the pointer. The pointer is freed even if decoding throws.
        try { return Marshal.PtrToStringUTF8(pointer) ?? ""; }
        finally { torterix_free(pointer); }
    }

    /// <summary>The font families installed on this computer.</summary>
    internal static IEnumerable<string> FontFamilies() =>
        Avalonia.Media.FontManager.Current.SystemFonts.Select(family => family.Name);

    /// <summary>
    /// Frees memory the library returned. Bytes and Text already call it, so a caller that used
    /// them must not free the same pointer again.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_free(nint value);
    /// <summary>
    /// Releases a native object handle; this is distinct from torterix_free, which is for returned
    /// memory.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_release(nint handle);

    // Sound and typing audio.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_audio_play(byte[] bytes, int length, double volume);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern double torterix_audio_duration(nint player);
    /// <summary>
    /// Nonzero while the player is still playing, following the 0-is-false convention.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_audio_playing(nint player);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_audio_stop(nint player);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_typing_create();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_typing_queued(nint player);
    /// <summary>
    /// The samples array is marshaled as a pointer to its first element and the library reads count
    /// values from it, so count must not exceed samples.Length.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_typing_submit(nint player, short[] samples, int count);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_typing_stop(nint player);

    // Microphone and voice notes.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_microphone_status();
    /// <summary>
    /// The library may invoke granted after this call returns. The delegate instance must stay
    /// referenced by the caller until then, or the garbage collector can reclaim it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_microphone_request(Callback granted);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_record_start();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_record_fixture(double seconds);
    /// <summary>
    /// Returns a pointer together with its byte length in the shape that Bytes takes.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_record_finish(nint recorder, out int length);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_record_release(nint recorder);

    // Desktop integration: notifications, motion, default mail app, printing, system events.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_can_notify();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_reduced_motion();
    /// <summary>
    /// Both rectangles are passed as separate doubles (origin, then size); menuOpen follows the
    /// 0-is-false convention.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_notifier_hit_test(nint window, double characterX, double characterY, double characterWidth, double characterHeight, double balloonX, double balloonY, double balloonWidth, double balloonHeight, int menuOpen);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_default_mail();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_default_mail_current();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_default_mail_ready();
    /// <summary>
    /// String parameters use DllImport's default marshaling, which under .NET on macOS passes
    /// null-terminated UTF-8.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_print(string title, string text);
    /// <summary>
    /// Nonzero on success.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_print_pdf(string title, string text, string file);
    /// <summary>
    /// Both the returned handle and the changed delegate have to outlive the subscription, for the
    /// same reason as with microphone_request.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_system_events_create(Callback changed);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_system_fixture(int kind);

    // Windows.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_window_state(nint window);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_window_show(nint window, int show);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern double torterix_window_screen_y(nint window, double y);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_view_capture(nint view, string file);

    // Fonts.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_font_name(string family);

    // Pasteboard.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_clipboard_read(int kind, out int length);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_clipboard_fixture_begin();
    /// <summary>
    /// Nonzero on success; length is the number of bytes the library reads from the array.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_clipboard_fixture_write(int kind, byte[] bytes, int length);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_clipboard_fixture_end();

    // Attachment media player view.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_media_create();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_media_open(nint media, string url, int silent);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_media_action(nint media, int kind, double value);
    /// <summary>
    /// The library writes into values in place, so the caller must supply an array long enough for
    /// every field it fills.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_media_state(nint media, double[] values);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_media_visible(nint media);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_media_capture(nint media, string file);

    // PDF documents.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_pdf_open(byte[] bytes, int length, string? password);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_pdf_pages(nint document);
    /// <summary>
    /// size is filled in place by the library.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_pdf_size(nint document, int page, double[] size);
    /// <summary>
    /// Returns rendered bytes and their length for Bytes; width and height are in pixels of the
    /// output.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_pdf_render(nint document, int page, int width, int height, out int length);
    /// <summary>
    /// The returned string pointer is for Text to copy and free.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_pdf_text(nint document);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_pdf_release(nint document);

    // Signature rich-text editor view.
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_editor_create(Callback changed);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_editor_html(nint editor, string html, int insert, string faces);
    /// <summary>
    /// The HTML and text getters both return strings for Text to copy and free.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_editor_get_html(nint editor);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_editor_get_text(nint editor);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_editor_text(nint editor, string text, int insert);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_editor_rtf(nint editor, byte[] rtf, int length, int insert);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern nint torterix_editor_font(nint editor);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_editor_action(nint editor, int kind, string value, double number);
    /// <summary>
    /// Selects length characters starting at start.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_editor_select(nint editor, int start, int length);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_editor_focus(nint editor);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_editor_images(nint editor);
    /// <summary>
    /// Nonzero when the image was inserted.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int torterix_editor_insert_image(nint editor, byte[] png, int length);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern double torterix_editor_selected_image_width(nint editor);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_editor_resize_image(nint editor, double width);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void torterix_editor_remove_image(nint editor);
}
