/*
 * Renders text from the inherited font into off-screen bitmaps and keeps the last NUMCACHED
 * results in a ring cache keyed by the exact string. DrawStringBitmap is the entry point. On a hit
 * it draws the stored image. On a miss it measures the text, pads a bitmap for the shadow, draws
 * the shadow and then a vertical colour gradient row by row, and stores the bitmap in the slot at
 * curCachePosition. CacheText then records the string and size in that same slot and advances the
 * position, so the three cache arrays stay parallel under one shared index.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace DDR {
    public class BitmapFont : GameFont {

        /// <summary>
        /// When true, text is lowercased both for drawing and for measuring, so the measured width
        /// always matches what is drawn.
        /// </summary>
        public bool bforceLowerCase;

        /// <summary>
        /// Parallel ring buffers: slot i holds the rendered image, its string key, and its width
        /// and height in dimCache[i,0] and dimCache[i,1].
        /// </summary>
        private Image[] imgCache;

        private string[] strCache;

        private int[,] dimCache;

        /// <summary>
        /// Next slot to overwrite; DrawStringBitmap wraps it to 0 before use, and CacheText
        /// advances it after a slot is filled.
        /// </summary>
        private int curCachePosition;

        /// <summary>
        /// Not assigned in this class, so GetCachedString returns null on a miss.
        /// </summary>
        private Image uninitImg;

        public BitmapFont() {
            imgCache = new Image[GlobalConstants.NUMCACHED];
            strCache = new string[GlobalConstants.NUMCACHED];
            dimCache = new int[GlobalConstants.NUMCACHED, 2];
        }

        /// <summary>
        /// Any exception while drawing shows a system error and exits the application, so callers
        /// never get a failure back.
        /// </summary>
        public void DrawFontString(GameGraphics g, String stringToDraw, int x, int y, int anchor) {
            try {
                if (bforceLowerCase)
                    DrawString(g, stringToDraw.ToLower(), x, y, anchor, false);
                else
                    DrawString(g, stringToDraw, x, y, anchor, false);
            }
            catch (Exception) {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errSystemError);
                Application.DoEvents();
                Application.Exit();
            }
        }

        /// <summary>
        /// Shows a message box and returns -1 if measuring throws; DrawStringBitmap uses the result
        /// directly as the bitmap width.
        /// </summary>
        public int FontStringWidth(String stringToDraw) {
            try {
                if (bforceLowerCase)
                    return StringWidth(stringToDraw.ToLower());
                else
                    return StringWidth(stringToDraw);
            }
            catch (Exception e) {
                String str = e.Message.ToString();
                MessageBox.Show("Could not calculate width:" + str, "Exception/Error");
                return -1;
            }
        }

        public int GetFontHeight() {
            return GetHeight();
        }

        public void SetFontTextColor(Color fontColor) {
            SetTextColor(fontColor);
        }

        public void SetFontShadowColor(Color shadowColor) {
            SetShadowColor(shadowColor);
        }

        public void SetFontShadowOffset(int xOffset, int yOffset) {
            SetShadowOffset(xOffset, yOffset);
        }

        /// <summary>
        /// The cache key is the text alone, so a later call with the same text but other colours or
        /// shadow size reuses the image rendered first; only x, y and anchor apply per call. A
        /// negative y skips drawing, but on a miss the image is still rendered and cached.
        /// </summary>
        public void DrawStringBitmap(GameGraphics gr, String stringToDraw, int x, int y,
                Color startColor, Color endColor,
                Color shadowColor, int shadowOffset,
                int anchor) {
            try {

                if (IsStringCached(stringToDraw)) {
                    if (y < 0) return;

                    gr.DrawImage(GetCachedString(stringToDraw), x, y, anchor, true, Color.Black);
                }
                else {
                    int width = 0;
                    int height = 0;
                    int shadow_offx = 0;
                    int shadow_offy = 0;
                    int off = 0;

                    width = FontStringWidth(stringToDraw);
                    height = GetFontHeight();

                    // The bitmap is padded by the shadow size on every side and the text origin
                    // moves in by the same amount: width 50, height 16, shadowOffset 2 gives a
                    // 54×20 image with text at (2,2).
                    if (shadowOffset > 0) {
                        off = shadowOffset;
                        shadow_offx += off;
                        shadow_offy += off;
                    }

                    int image_width = width + off * 2;
                    int image_height = height + off * 2;

                    // Wrap before writing, because CacheText leaves the position equal to
                    // NUMCACHED after filling the last slot.
                    if (curCachePosition == GlobalConstants.NUMCACHED)
                        curCachePosition = 0;

                    GameGraphics tempgr = new GameGraphics();

                    // The evicted image is disposed here; its string and size stay in the parallel
                    // arrays until CacheText overwrites them.
                    if (imgCache[curCachePosition] != null)
                        imgCache[curCachePosition].Dispose();

                    imgCache[curCachePosition] = new Bitmap(image_width, image_height);

                    if (imgCache[curCachePosition] == null)
                        return;

                    Graphics gPtr = Graphics.FromImage(imgCache[curCachePosition]);
                    tempgr.SetGraphics(gPtr, 0, 0, image_width, image_height);
                    // Fill black first so every pixel not covered by text or shadow is black, the
                    // same colour passed when the finished image is drawn.
                    tempgr.SetColor(Color.FromArgb(0, 0, 0));
                    tempgr.FillRect(0, 0, image_width, image_height);

                    //drawing shadow text
                    if (shadowOffset > 0) {
                        // For each radius from 1 to off, the text is stamped at six positions
                        // around the origin: below, above and the four diagonals, but not straight
                        // left or right. With off = 2 that is twelve draws.
                        SetFontTextColor(shadowColor);
                        for (int offset = 1; offset <= off; offset++) {
                            DrawFontString(tempgr, stringToDraw, shadow_offx, shadow_offy + offset, GlobalConstants.TOP | GlobalConstants.LEFT);
                            DrawFontString(tempgr, stringToDraw, shadow_offx, shadow_offy - offset, GlobalConstants.TOP | GlobalConstants.LEFT);
                            DrawFontString(tempgr, stringToDraw, shadow_offx + offset, shadow_offy + offset, GlobalConstants.TOP | GlobalConstants.LEFT);
                            DrawFontString(tempgr, stringToDraw, shadow_offx - offset, shadow_offy + offset, GlobalConstants.TOP | GlobalConstants.LEFT);
                            DrawFontString(tempgr, stringToDraw, shadow_offx + offset, shadow_offy - offset, GlobalConstants.TOP | GlobalConstants.LEFT);
                            DrawFontString(tempgr, stringToDraw, shadow_offx - offset, shadow_offy - offset, GlobalConstants.TOP | GlobalConstants.LEFT);
                        }
                    }

                    //drawing main text
                    int rStart = startColor.R;
                    int gStart = startColor.G;
                    int bStart = startColor.B;

                    // These hold the per-channel difference (end minus start), not the end colour,
                    // and can be negative.
                    int rEnd = endColor.R - rStart;
                    int gEnd = endColor.G - gStart;
                    int bEnd = endColor.B - bStart;

                    // Half the height of the gradient band, which leaves out two rows at the top
                    // and two at the bottom.
                    int centerPos = (height - 4) / 2;

                    if (startColor == endColor) {
                        SetFontTextColor(startColor);
                        DrawFontString(tempgr, stringToDraw, shadow_offx, shadow_offy, GlobalConstants.TOP | GlobalConstants.LEFT);
                    }
                    else {
                        // Each pixel row gets its own colour. The top two and bottom two rows use
                        // endColor, and the rows between scale by their distance loc from the
                        // centre row. For height 20, centerPos is 8: row 10 gives loc 0
                        // (startColor), row 6 gives loc 4 (half way) and row 2 gives loc 8
                        // (endColor).
                        for (int i = 0; i < height; i++) {
                            if (i < 2 || i >= height - 2)
                                SetFontTextColor(endColor);
                            else {
                                int loc = Math.Abs(i - 2 - centerPos);

                                // Packs the interpolated channels as 0xRRGGBB; integer division
                                // truncates toward zero.
                                int currentColor =
                                        ((rStart + (rEnd * loc / centerPos)) << 16) |
                                        ((gStart + (gEnd * loc / centerPos)) << 8) |
                                        (bStart + (bEnd * loc / centerPos));

                                SetFontTextColor(Color.FromArgb(currentColor));
                            }

                            // Clip to the single row so the full-string draw paints only that row
                            // in the current colour; PopClip restores the previous clip before the
                            // next row.
                            tempgr.ClipRect(shadow_offx, shadow_offy + i, image_width, 1);
                            DrawFontString(tempgr, stringToDraw, shadow_offx, shadow_offy, GlobalConstants.TOP | GlobalConstants.LEFT);
                            tempgr.PopClip();
                        }

                    }

                    // Replaces the slot with a fresh copy of the rendered bitmap, so the stored
                    // image is a separate object from the one gPtr drew into; tempImg is only the
                    // intermediate copy.
                    Bitmap tempImg = new Bitmap(imgCache[curCachePosition]);
                    imgCache[curCachePosition].Dispose();
                    imgCache[curCachePosition] = new Bitmap(tempImg);

                    if (y >= 0)
                        gr.DrawImage(imgCache[curCachePosition], x, y, anchor, true, Color.Black);

                    // Must run after the image is stored and before any other render, because it
                    // writes the same slot index and then advances it.
                    CacheText(stringToDraw, image_width, image_height);

                    tempImg.Dispose();
                    gPtr.Dispose();
                    tempgr = null;
                }
            }
            catch (Exception e) {
                String str = e.Message.ToString();
                MessageBox.Show("Could not cache the bitmap: " + str, "Error/Exception");
            }
        }

        /// <summary>
        /// Does nothing if the string is already present in any slot, so a duplicate does not
        /// advance the position.
        /// </summary>
        private void CacheText(String stringToDraw, int width, int height) {
            try {
                if (!IsStringCached(stringToDraw)) {
                    if (strCache != null && dimCache != null) {
                        strCache[curCachePosition] = stringToDraw;
                        dimCache[curCachePosition, 0] = width;
                        dimCache[curCachePosition, 1] = height;
                        curCachePosition++;
                    }
                }
            }
            catch (Exception e) {
                String str = e.Message.ToString();
                MessageBox.Show("Unable to cache the string: " + str, "Error/Exception");
            }
        }

        /// <summary>
        /// Linear scan over every slot by ordinal string equality; empty slots are null and
        /// skipped.
        /// </summary>
        public Boolean IsStringCached(String stringToDraw) {
            for (int i = 0; i < GlobalConstants.NUMCACHED; i++) {
                if (strCache[i] != null && strCache[i].Equals(stringToDraw))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the image of the first slot whose key matches, or uninitImg on a miss, so check
        /// IsStringCached first.
        /// </summary>
        private Image GetCachedString(String stringToDraw) {
            for (int i = 0; i < imgCache.Length; i++) {
                if (strCache[i] != null && strCache[i].Equals(stringToDraw))
                    return imgCache[i];
            }
            return uninitImg;
        }

        /// <summary>
        /// Writes the width to nBitmapSizes[0] and the height to nBitmapSizes[1], so the array
        /// needs at least two elements; on a miss it is left unchanged.
        /// </summary>
        public void GetCachedStringDimensions(String stringToDraw, int[] nBitmapSizes) {
            for (int i = 0; i < GlobalConstants.NUMCACHED; i++) {
                if (strCache[i] != null && strCache[i].Equals(stringToDraw)) {
                    nBitmapSizes[0] = dimCache[i, 0];
                    nBitmapSizes[1] = dimCache[i, 1];
                    return;
                }
            }

            return;
        }

        /// <summary>
        /// Disposes every cached image and drops all three arrays, swallowing any exception.
        /// Afterwards the lookup and draw methods would throw NullReferenceException, so this must
        /// be called last.
        /// </summary>
        public void BitmapFontCleanup() {
            try {
                for (int i = 0; i < imgCache.Length; i++) {
                    if (imgCache[i] != null) {
                        imgCache[i].Dispose();
                        imgCache[i] = null;
                    }
                }

                imgCache = null;
                strCache = null;
                dimCache = null;
            }
            catch (Exception) { }
        }

    }
}
