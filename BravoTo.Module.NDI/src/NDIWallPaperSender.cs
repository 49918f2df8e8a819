/*
 * Sends a still picture to an NDI send instance that it borrows and never destroys, as filler when
 * there is no other content. The constructor loads the image or falls back to a blank 1920×1080
 * bitmap, and it starts the background loop at once. Start and Stop only toggle a flag under a
 * lock, so frames go out only between Start and Stop, about every 750 ms. Dispose cancels the
 * loop, waits for it to end and then frees the bitmap.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using System.Drawing;
using System.Drawing.Drawing2D;
using NewTek;
using BravoTo.Module.NDI.CsInterfaces;

namespace BravoTo.Module.NDI
{

    public class NDIWallPaperSender : IDisposable
    {
        private readonly ILogger _logger;

        private readonly IntPtr _sendInstancePtr;

        private readonly Bitmap _wallPaperBmp;

        private readonly CancellationTokenSource _cts;

        private readonly Task _sendTask;

        /// <summary>
        /// Read by the loop and written by Start and Stop, always while holding _sendLock.
        /// </summary>
        private bool _send;
        private readonly object _sendLock = new object();

        /// <summary>
        /// NDI.NET class for sending WallPaper if no content is available.
        /// </summary>
        /// <param name="sendInstancePtr">Send instants pointer.</param>
        /// <param name="pathToWallPaper">Path to wallpaper.</param>
        public NDIWallPaperSender(IntPtr sendInstancePtr, string pathToWallPaper, ILogger logger)
        {
            _logger = logger;
            _sendInstancePtr = sendInstancePtr;

            _cts = new CancellationTokenSource();

            _wallPaperBmp = GetBmpFromFile(pathToWallPaper);

            // The loop runs from construction on but sends nothing until Start, because _send
            // begins false.
            _sendTask = Task.Factory.StartNew(Send);

        }

        /// <summary>
        /// Dispose all allocated objects.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            // The send loop copies the wallpaper when it starts: let it end before the bitmap goes.
            _sendTask.Wait();
            _wallPaperBmp.Dispose();
        }

        /// <summary>
        /// Start sending WallPaper.
        /// </summary>
        public void Start()
        {
            lock (_sendLock)
            {
                _send = true;
            }
        }

        /// <summary>
        /// Stop sending WallPaper.
        /// </summary>
        public void Stop()
        {
            lock (_sendLock)
            {
                _send = false;
            }
        }

        /// <summary>
        /// Send wallpaper frames.
        /// </summary>
        private void Send()
        {
            try
            {
                // The copy is made once when the loop starts, so later changes to _wallPaperBmp
                // are not seen. new Bitmap(Image) yields 32-bit ARGB, whose in-memory byte order
                // B, G, R, A matches the BGRA FourCC below.
                using (var bmp = new Bitmap(_wallPaperBmp))
                {

                    //// This rectangle is used to locked and unlock bits from bitmap.
                    Rectangle sendingRectangle = new Rectangle(0, 0, bmp.Width, bmp.Height);
                    // Locked in the copy's own pixel format, so Scan0 and Stride describe its rows
                    // exactly as they lie in memory.
                    var bitmapData = bmp.LockBits(sendingRectangle, System.Drawing.Imaging.ImageLockMode.ReadOnly, bmp.PixelFormat);

                    // Create NDI video frame.
                    using (VideoFrame frame = new VideoFrame(bitmapData.Scan0,
                        bitmapData.Width,
                        bitmapData.Height,
                        bitmapData.Stride,
                        NDIlib.FourCC_type_e.FourCC_type_BGRA,
                        (float)bitmapData.Width / (float)bitmapData.Height,
                        30000,
                        1001,
                        NDIlib.frame_format_type_e.frame_format_type_progressive))
                    {

                        bmp.UnlockBits(bitmapData);

                        

                        // The frame declares 30000/1001, about 29.97 fps, yet it is resent only
                        // once per wait interval.
                        while (!_cts.Token.IsCancellationRequested)
                        {
                            lock (_sendLock)
                            {
                                // The send runs while the lock is held, so Stop returns only after
                                // any send in progress has finished.
                                if (_send)
                                {
                                    // Send video frame.
                                    NDIlib.send_send_video_v2(_sendInstancePtr, ref frame._ndiVideoFrame);
                                }
                            }

                            // 750 ms between sends, about 1.33 frames per second.
                            var waitTime = (int)TimeSpan.FromMilliseconds(750).TotalMilliseconds;
                            // WaitOne returns true as soon as the token is cancelled, so Dispose
                            // never waits out the full interval.
                            var isCanceled = _cts.Token.WaitHandle.WaitOne(waitTime);
                            if (isCanceled)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the loop for good after a warning; from then on Start and
                // Stop change nothing that is sent.
                _logger.Warning(e, "Send NDI wallpaper.");
            }
        }

        private Bitmap GetBmpFromFile(string path)
        {
            Bitmap defaultWallPaperBmp = new Bitmap(1920, 1080);

            try
            {
                // Any load failure falls back to the empty 1920×1080 bitmap, so _wallPaperBmp is
                // never null.
                return new Bitmap(path);
            }
            catch (System.IO.FileNotFoundException e)
            {
                _logger.Warning(e, "Could not find NDI wallpaper logo.");
                
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Error on loading NDI wallpaper logo.");
            }

            return defaultWallPaperBmp;
        }


        private void DrawWallpaper(Graphics graphics)
        {
            if (_wallPaperBmp != null)
            {
                try
                {
                    // Draws the image at its own size from the top-left corner; any drawing error
                    // is ignored.
                    graphics.DrawImage(_wallPaperBmp, new Point(0, 0));
                }
                catch
                {

                }
            }
        }

        private void DrawCurrentTime(Graphics graphics, FontFamily fontFamily, Pen pen, float textSize, Point point, StringFormat textFormat)
        {
            var text = DateTime.Now.ToString();

            // Draw text to graphics.
            GraphicsPath gr = new GraphicsPath();
            // Style 0 is regular. The local time is filled in white and then outlined with pen.
            gr.AddString(text, fontFamily, 0, textSize, point, textFormat);
            graphics.FillPath(Brushes.White, gr);
            graphics.DrawPath(pen, gr);
        }
    }
}
