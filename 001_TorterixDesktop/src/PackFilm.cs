/*
 * Plays an animated image file as a character film by decoding frames on a background task into a
 * bitmap the UI draws. The constructor checks file size, dimensions, frame count and timing up
 * front, builds a table of frame start times, starts the decoder and requests frame 0. Seek maps a
 * time to a frame and wakes the decoder through a one-slot semaphore; the decoder steps forward
 * from its last frame, or restarts at frame 0 when going back, and copies the result into the
 * bitmap on the UI thread before calling invalidate. Draw paints the latest published frame, and
 * Dispose cancels the decoder and releases the bitmap.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Torterix.Core;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;

namespace Torterix.Desktop
{
    internal sealed class PackFilm : IDisposable
    {
        private readonly WriteableBitmap picture;
        private readonly CancellationTokenSource cancellation = new();
        /// <summary>
        /// With a maximum count of 1, several seeks in a row collapse into one wake-up, and the
        /// decoder reads the newest wanted value when it runs.
        /// </summary>
        private readonly SemaphoreSlim changed = new(0, 1);
        private readonly Task decoding;
        /// <summary>
        /// Start time in milliseconds of each frame, ascending, which FrameAt binary-searches.
        /// </summary>
        private readonly long[] starts;
        private readonly int width;
        private readonly int height;
        /// <summary>
        /// wanted is written by Seek and read by the decoder; published is set on the UI thread
        /// once a frame is in picture and stays -1 until the first one arrives.
        /// </summary>
        private int wanted;
        private int published = -1;
        /// <summary>
        /// 0 while live and 1 after Dispose, switched atomically so Dispose runs its body once.
        /// </summary>
        private int disposed;
        public int FrameCount => starts.Length;
        public int PublishedFrame => published;
        public long DurationMilliseconds { get; }
        /// <summary>
        /// Counts three BGRA copies of the frame at 4 bytes per pixel: picture, the decoder's
        /// SKBitmap and the transfer array.
        /// </summary>
        public long PixelBufferBytes => (long)width * height * 4 * 3;
        /// <summary>
        /// Holds the exception type name once decoding has failed; Seek and Draw then do nothing.
        /// </summary>
        public string DecodeError { get; private set; }
        public Task Completion => decoding;

        public PackFilm(string path, Action invalidate)
        {
            // Files over 64,000,000 bytes are rejected before any decoding.
            if (new FileInfo(path).Length > 64000000)
            {
                throw new InvalidDataException(Localization.T("The character film is too large."));
            }
            // This first codec only reads the header and frame table and is closed before the
            // decoder opens its own.
            using (var stream = new SKFileStream(path))
            using (var inspection = SKCodec.Create(stream) ?? throw new InvalidDataException(Localization.T("The character film cannot be opened.")))
            {
                width = inspection.Info.Width;
                height = inspection.Info.Height;
                var frames = inspection.FrameInfo;
                // Accepted: each side 1 to 2160 px, at most 2,400,000 pixels, and 2 to 600 frames.
                if (width is < 1 or > 2160 || height is < 1 or > 2160
                    || (long)width * height > 2400000 || frames.Length is < 2 or > 600)
                {
                    throw new InvalidDataException(Localization.T("Unsupported character film dimensions or frame count."));
                }
                // starts[i] is the sum of earlier durations: durations 100, 150, 200 give starts
                // 0, 100, 250 and a total of 450 ms. Each duration must be 16 to 2000 ms and the
                // total at most 20000 ms.
                starts = new long[frames.Length];
                long accumulated = 0;
                for (var i = 0; i < frames.Length; i++)
                {
                    starts[i] = accumulated;
                    if (frames[i].Duration is < 16 or > 2000)
                    {
                        throw new InvalidDataException(Localization.T("Invalid character film timing."));
                    }
                    accumulated += frames[i].Duration;
                }
                if (accumulated > 20000)
                {
                    throw new InvalidDataException(Localization.T("The character performance is too long."));
                }
                DurationMilliseconds = accumulated;
            }
            picture = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96),
                                          PixelFormat.Bgra8888, AlphaFormat.Premul);
            // The decoder owns the second codec, the SKBitmap and the transfer array; only its
            // UI-thread callback touches picture.
            decoding = Task.Run(async () =>
            {
                try
                {
                    using var stream = new SKFileStream(path);
                    using var codec = SKCodec.Create(stream) ?? throw new InvalidDataException(Localization.T("The character film cannot be decoded."));
                    var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
                    using var pixels = new SKBitmap(info);
                    var transfer = new byte[width * height * 4];
                    var last = -1;
                    for (;;)
                    {
                        // Each release wakes one pass; the inner loop keeps decoding while wanted
                        // changes and returns here once it has caught up.
                        await changed.WaitAsync(cancellation.Token);
                        while (Volatile.Read(ref disposed) == 0)
                        {
                        var target = Volatile.Read(ref wanted);
                        if (last == target)
                        {
                            break;
                        }
                        // A backward seek clears the canvas and restarts at frame 0, because each
                        // frame is decoded on top of the one before it.
                        if (target < last)
                        {
                            pixels.Erase(SKColors.Transparent);
                            last = -1;
                        }
                        for (var frame = last + 1; frame <= target; frame++)
                        {
                            cancellation.Token.ThrowIfCancellationRequested();
                            // Passing frame - 1 as the prior frame tells the codec the buffer
                            // already holds that frame, which is why frames are decoded in order
                            // with no gaps; for frame 0 it is -1, meaning none.
                            var result = codec.GetPixels(info, pixels.GetPixels(), new SKCodecOptions(frame, frame - 1));
                            if (result != SKCodecResult.Success)
                            {
                                throw new InvalidDataException(Localization.T("A character video frame is damaged."));
                            }
                            last = frame;
                        }
                        // The pixels are copied into the managed array before the hop, and the
                        // decoder awaits the UI callback, so the array is not overwritten while it
                        // is read.
                        Marshal.Copy(pixels.GetPixels(), transfer, 0, transfer.Length);
                        var decoded = last;
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // Dispose may have released picture while this callback was queued, so
                            // the flag is checked before locking it.
                            if (Volatile.Read(ref disposed) != 0)
                            {
                                return;
                            }
                            using var framebuffer = picture.Lock();
                            // A row stride equal to width * 4 allows one block copy; otherwise
                            // each row is copied to its own start in the locked buffer.
                            if (framebuffer.RowBytes == width * 4)
                            {
                                Marshal.Copy(transfer, 0, framebuffer.Address, transfer.Length);
                            }
                            else
                            {
                                for (var row = 0; row < height; row++)
                                {
                                    Marshal.Copy(transfer, row * width * 4,
                                                 framebuffer.Address + row * framebuffer.RowBytes, width * 4);
                                }
                            }
                            // published is set after the copy and before invalidate asks for a
                            // redraw.
                            published = decoded;
                            invalidate();
                        }, DispatcherPriority.Render);
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                }
                catch (Exception error)
                {
                    // Any other failure ends decoding for good, and only the type name is kept.
                    DecodeError = error.GetType().Name;
                    DiagnosticLog.Event("pack.film-unavailable", null, null, null, error);
                }
                finally
                {
                    // Once the semaphore is disposed, later releases in Seek throw
                    // ObjectDisposedException, which Seek ignores.
                    changed.Dispose();
                }
            });
            // wanted is already 0 here, so it is published being -1 that lets this first call
            // release the decoder.
            Seek(0, false);
        }

        /// <summary>
        /// Returns the last frame when reduced is set; otherwise clamps the time to
        /// 0..DurationMilliseconds, with NaN or infinity as 0, and picks the frame with the
        /// greatest start not above it. With starts 0, 100, 250, 180 ms gets insertion point 2 and
        /// so frame 1, and 450 ms gets 3 and so frame 2.
        /// </summary>
        public int FrameAt(double seconds, bool reduced = false)
        {
            if (reduced)
            {
                return FrameCount - 1;
            }
            var milliseconds = double.IsFinite(seconds) ? Math.Clamp(seconds * 1000, 0, DurationMilliseconds) : 0;
            var exact = Array.BinarySearch(starts, (long)milliseconds);
            return exact >= 0 ? exact : Math.Clamp(~exact - 1, 0, FrameCount - 1);
        }

        public void Seek(double seconds, bool reduced)
        {
            if (Volatile.Read(ref disposed) != 0 || DecodeError is not null)
            {
                return;
            }
            var target = FrameAt(seconds, reduced);
            // Skips the wake-up when the frame is already requested, but only once a first frame
            // has been published.
            if (Interlocked.Exchange(ref wanted, target) == target && published >= 0)
            {
                return;
            }
            try
            {
                changed.Release();
            }
            catch (SemaphoreFullException)
            {
                // The decoder already has a release token and will read the newest wanted frame.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Returns false and draws nothing before the first frame, after Dispose or after a decode
        /// error.
        /// </summary>
        public bool Draw(DrawingContext context, Rect bounds)
        {
            if (Volatile.Read(ref disposed) != 0 || published < 0 || DecodeError is not null)
            {
                return false;
            }
            context.DrawImage(picture, new Rect(0, 0, width, height), Destination(bounds));
            return true;
        }

        /// <summary>
        /// Fits the film uniformly into the bounds minus 16 px of height, centred horizontally and
        /// resting on the bottom edge, so the gap falls above it. A 200 by 100 film in 300 by 216
        /// bounds scales by 1.5 to 300 by 150 at a y offset of 66.
        /// </summary>
        public Rect Destination(Rect bounds)
        {
            var available = new Size(bounds.Width, Math.Max(1, bounds.Height - 16));
            var scale = Math.Min(available.Width / width, available.Height / height);
            var result = new Size(width * scale, height * scale);
            return new Rect(bounds.X + (bounds.Width - result.Width) / 2,
                            bounds.Bottom - result.Height, result.Width, result.Height);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }
            // Cancelling wakes the decoder from its wait or its frame loop; the token source is
            // disposed only after the task ends, so the decoder does not use a disposed token.
            cancellation.Cancel();
            picture.Dispose();
            _ = decoding.ContinueWith(_ => cancellation.Dispose(), TaskScheduler.Default);
        }
    }
}
