/*
 * Wraps a System.Drawing Graphics surface with a stack of clip rectangles and a running
 * translation offset, so callers can draw in logical coordinates. SetGraphics installs a surface
 * and puts the base clip in slot 0. SetClip and ClipRect push a new rectangle and apply it, and
 * PopClip applies the one below it again. Each draw method adds the translation to its
 * destination, and several read anchor bit flags so the given point can mean a right, centred or
 * bottom edge instead of the top-left corner. Colour and font are static, so every instance shares
 * them. Most methods catch and discard any exception, so a failed call just draws nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace DDR
{
    public class GameGraphics
    {
        /// <summary>
        /// The surface every call draws on. The constructor takes it from DDR.ddrGraphics, and
        /// SetGraphics replaces it.
        /// </summary>
        private Graphics g = null;

        /// <summary>
        /// Static, so SetColor on any instance changes the colour used by all of them.
        /// </summary>
        public static Color currentColor = Color.Empty;
        public static Font currentFont = null;
        /// <summary>
        /// Up to 16 clip rectangles, one per row, stored as x, y, width, height in untranslated
        /// coordinates. Row 0 is the base clip and ncurClip indexes the active row.
        /// </summary>
        int[,] nclipStack = new int[16, 4];
        Font dfont;
        int ncurClip;
        /// <summary>
        /// Offset added to every destination coordinate. Translate adds to it and SetGraphics
        /// resets it.
        /// </summary>
        int ntranslateX;
        int ntranslateY;
        int nflipMode;
        /**
         * Initialize the graphics
         */
        public GameGraphics()
        {

            // The clip stack stays all zeros until SetGraphics runs, so the width and height
            // checks in the anchored DrawImage and in DrawRegion skip drawing before then.
            g = DDR.ddrGraphics;
        }
        public void SetGraphics(Graphics newG, int cx, int cy, int cw, int ch)
        {
            try
            {
                // Only records the base clip and does not set g.Clip, so the surface keeps
                // whatever clip it had until SetClip, ClipRect or PopClip runs. Resetting ncurClip
                // to 0 discards any pushed rectangles.
                g = newG;
                ncurClip = 0;
                nclipStack[0, 0] = cx;
                nclipStack[0, 1] = cy;
                nclipStack[0, 2] = cw;
                nclipStack[0, 3] = ch;
                // Clears the offset so translations made for an earlier surface do not shift
                // drawing on this one.
                ntranslateX = ntranslateY = 0;

            }
            catch (Exception ex)
            {

            }

        }

        /**
         * return the games graphics object
         * @return the graphics object to be used
         */
        public Graphics GetGraphics()
        {
            return g;
        }
        /**
       * Pop the current clip area off the stack and apply the previous clip area
       */
        public void PopClip()
        {
            try
            {
                // Decrementing first makes ncurClip name the rectangle below the one being
                // removed. If only the base was left, the method returns without changing g.Clip.
                ncurClip--;
                if (ncurClip < 0)
                {
                    return;
                }
                // Stored rectangles are untranslated, so the current offset is added when one is
                // applied again. A Translate between push and pop therefore moves the restored
                // clip.
                g.Clip = new Region(new Rectangle(nclipStack[ncurClip, 0] + ntranslateX,
                    nclipStack[ncurClip, 1] + ntranslateY, nclipStack[ncurClip, 2],
                    nclipStack[ncurClip, 3]));


            }
            catch (Exception ex)
            {


            }
        }
        private void AddClipArea(int x, int y, int w, int h)
        {
            try
            {
                // Pushes fill rows 1 to 15. When ncurClip is already 15, the rectangle is not
                // recorded and ncurClip stays where it is.
                if (ncurClip < 15)
                {
                    // The pre-increment writes into the next row and makes it current in one step.
                    nclipStack[++ncurClip, 0] = x;
                    nclipStack[ncurClip, 1] = y;
                    nclipStack[ncurClip, 2] = w;
                    nclipStack[ncurClip, 3] = h;

                }
            }
            catch (Exception Ex)
            {

            }

        }

        public void DrawImage(Image image, int x, int y)
        {
            try
            {
                g.DrawImage(image, x + ntranslateX, y + ntranslateY);

            }
            catch (Exception ex)
            {


            }
        }

        public void DrawImage(Image image, int dx, int dy, int sx, int sy, int width, int height)
        {
            try
            {
                // Pixels that exactly match Color.Transparent are keyed out. Any other colour is
                // drawn opaque.
                ImageAttributes imageAttr = new ImageAttributes();
                imageAttr.SetColorKey(Color.Transparent, Color.Transparent);
                // The source rectangle sx, sy, width, height is copied to a destination of the
                // same size, so the image is not scaled.
                g.DrawImage(image, new Rectangle(dx + ntranslateX, dy + ntranslateY, width, height), sx, sy,
                    width, height, GraphicsUnit.Pixel, imageAttr);


            }
            catch (Exception ex)
            {


            }

        }
        public void DrawImage(Image image, int dx, int dy, int sx, int sy, int width, int height, bool transparency)
        {
            // This overload has no try block, so drawing errors reach the caller. With
            // transparency on, it behaves like the overload above.
            if (transparency == false)
            {
                g.DrawImage(image, new Rectangle(dx + ntranslateX, dy + ntranslateY, width, height),
                    new Rectangle(sx, sy, width, height), GraphicsUnit.Pixel);

            }
            else
            {
                ImageAttributes imageAttr = new ImageAttributes();
                imageAttr.SetColorKey(Color.Transparent, Color.Transparent);
                g.DrawImage(image, new Rectangle(dx + ntranslateX, dy + ntranslateY, width, height), sx, sy,
                    width, height, GraphicsUnit.Pixel, imageAttr);
            }


        }

        public void DrawTransparentImage(Image image, int dx, int dy, int sx, int sy, int width, int height, ImageAttributes atr, int Anchor)
        {

            try
            {
                // Each anchor flag is tested on its own, so the shifts add up. With width 40 and
                // dx 100, RIGHT gives 60, HCENTER gives 80, and both together give 40.
                if ((Anchor & GlobalConstants.RIGHT) != 0)
                    dx -= width;
                if ((Anchor & GlobalConstants.HCENTER) != 0)
                    dx -= width / 2;
                if ((Anchor & GlobalConstants.BOTTOM) != 0)
                    dy -= (height);
                if ((Anchor & GlobalConstants.VCENTER) != 0)
                    dy -= (height / 2);
                // A null attribute set uses the plain rectangle overload, with no colour keying.
                if (atr != null)
                    g.DrawImage(image, new Rectangle(dx + ntranslateX, dy + ntranslateY, width, height), sx, sy, width,
                        height, GraphicsUnit.Pixel, atr);
                else
                    g.DrawImage(image, new Rectangle(dx + ntranslateX, dy + ntranslateY, width, height),
                        new Rectangle(sx, sy, width, height), GraphicsUnit.Pixel);
            }
            catch (Exception ex)
            {


            }


        }

        public void ClearClip()
        {
        }

        public void setOrigin(int x, int y)
        {
        }

        public void SetClip(int x, int y, int width, int height)
        {
            try
            {

                // Applies the rectangle as given, without intersecting it with the current clip as
                // ClipRect does, and then pushes it untranslated.
                g.Clip = new Region(new Rectangle(x + ntranslateX, y + ntranslateY,
                                                   width, height));
                AddClipArea(x, y, width, height);
            }
            catch (Exception ex)
            {


            }
        }

        public void ClipRect(int x, int y, int w, int h)
        {
            try
            {
                // Intersects the request with the top clip. With the clip at (0,0,240,320) and a
                // request of (200,300,100,50), the edges come to 200, 300, 240 and 320, which
                // gives a 40 by 20 clip at (200,300).
                int normX = Math.Max(this.nclipStack[this.ncurClip, 0], x);
                int normY = Math.Max(this.nclipStack[this.ncurClip, 1], y);
                int normMaxX = Math.Min(this.nclipStack[this.ncurClip, 0] + this.nclipStack[this.ncurClip, 2], x + w);
                int normMaxY = Math.Min(this.nclipStack[this.ncurClip, 1] + this.nclipStack[this.ncurClip, 3], y + h);
                // Clamps each edge at 0, so the clip never reaches left of or above the
                // untranslated origin.
                normX = normX < 0 ? 0 : normX;
                normY = normY < 0 ? 0 : normY;
                normMaxX = normMaxX < 0 ? 0 : normMaxX;
                normMaxY = normMaxY < 0 ? 0 : normMaxY;

                // A request that does not overlap gives a width or height of 0. That empty clip
                // makes the anchored DrawImage and DrawRegion skip drawing.
                int width = normMaxX - normX < 0 ? 0 : normMaxX - normX;
                int height = normMaxY - normY < 0 ? 0 : normMaxY - normY;
                g.Clip = new Region(new Rectangle(normX + this.ntranslateX,
                                                   normY + this.ntranslateY,
                                                   width,
                                                   height));
                // The intersected rectangle is pushed in untranslated form, matching SetClip.
                AddClipArea(normX, normY, width, height);


            }

            catch (Exception ex)
            {


            }
        }


        public void DrawString(String s, int x, int y, bool Transparent)
        {

            try
            {
                // Uses the shared static font and colour, with a new brush built on each call.
                g.DrawString(s, currentFont, new System.Drawing.SolidBrush(GameGraphics.currentColor), x, y);


            }
            catch (Exception ex)
            {


            }

        }
        public void DrawImage(Image image, int x, int y, int anchor, bool Transparency, Color Colorkey)
        {
            
            try
            {
                // Draws nothing while the top clip has zero width or height, for example after a
                // ClipRect that did not overlap.
                if (this.nclipStack[this.ncurClip, 3] > 0 && this.nclipStack[this.ncurClip, 2] > 0)
                {
                    // Here RIGHT wins over HCENTER because of the else. The vertical flags below
                    // are tested on their own.
                    if ((anchor & GlobalConstants.RIGHT) != 0)
                        x -= image.Width;
                    else
                        if ((anchor & GlobalConstants.HCENTER) != 0)
                            x -= (image.Width / 2);
                    if ((anchor & GlobalConstants.BOTTOM) != 0)
                        y -= image.Height;
                    if ((anchor & GlobalConstants.VCENTER) != 0)
                        y -= (image.Height / 2);
                    // The colour key is set up on every call but only used when Transparency is
                    // true.
                    ImageAttributes imageAttr = new ImageAttributes();
                    imageAttr.SetColorKey(Colorkey, Colorkey);
                    if (Transparency == false)
                    {
                        // Draws the whole image at its natural size, with no colour key.
                        g.DrawImage(image, x + this.ntranslateX, y + this.ntranslateY,
                            new Rectangle(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);

                    }
                    else
                    {
                        g.DrawImage(image, new Rectangle(x + this.ntranslateX, y + this.ntranslateY,
                                                             image.Width, image.Height), 0, 0, image.Width,
                                                             image.Height, GraphicsUnit.Pixel, imageAttr);
                    }


                }

            }
            catch (Exception ex)
            {


            }

        }

        public void DrawRegion(Image img, int x_src, int y_src, int width, int height, int transform, int x_dest, int y_dest, int anchor)
        {
            try
            {
                // Same anchoring as the anchored DrawImage, but based on the region's width and
                // height instead of the image's size.
                if ((anchor & GlobalConstants.RIGHT) != 0)
                    x_dest -= width;
                else if ((anchor & GlobalConstants.HCENTER) != 0)
                    x_dest -= width / 2;
                if ((anchor & GlobalConstants.BOTTOM) != 0)
                    y_dest -= height;
                if ((anchor & GlobalConstants.VCENTER) != 0)
                    y_dest -= height / 2;
                // Skips drawing when the top clip is empty. The source region is drawn unscaled at
                // the translated point.
                if (this.nclipStack[this.ncurClip, 2] > 0 && this.nclipStack[this.ncurClip, 3] > 0)
                    g.DrawImage(img, x_dest + this.ntranslateX, y_dest + this.ntranslateY, new Rectangle(x_src, y_src,
                        width, height), GraphicsUnit.Pixel);

            }
            catch (Exception ex)
            {


            }
        }
        public void DrawChar(char data, int x, int y, int anchor)
        {


        }
        public void DrawLine(int x1, int y1, int x2, int y2)
        {
            try
            {
                // A new pen is made for each line and disposed of right after use.
                Pen pen = new Pen(GameGraphics.currentColor);
                g.DrawLine(pen, x1 + this.ntranslateX, y1 + ntranslateY, x2 + this.ntranslateX, y2 + this.ntranslateY);
                pen.Dispose();

            }
            catch (Exception ex)
            {


            }
        }
        public void DrawRect(int x, int y, int width, int height)
        {
            try
            {

                // A bounding-box overlap test against the top clip, in untranslated coordinates.
                // The comparisons are inclusive, so with a clip of (0,0,100,100), a rectangle at x
                // 100 still counts as overlapping.
                if (y <= this.nclipStack[this.ncurClip, 1] + this.nclipStack[this.ncurClip, 3]
                    && this.nclipStack[this.ncurClip, 1] <= y + height && x <= this.nclipStack[this.ncurClip, 0]
                    + this.nclipStack[this.ncurClip, 2] && this.nclipStack[this.ncurClip, 0] <= x + width)
                {
                    g.DrawRectangle(new Pen(GameGraphics.currentColor), new Rectangle(x + this.ntranslateX,
                        y + this.ntranslateY, width, height));
                }


            }
            catch (Exception ex)
            {


            }
        }
        public void DrawString(String s, int x, int y, int anchor, bool Transparent)
        {


            try
            {
                // An empty string returns before any brush is made.
                if (s.Length == 0)
                {
                    return;
                }
                g.DrawString(s, currentFont, new System.Drawing.SolidBrush(GameGraphics.currentColor), x, y);

            }
            catch (Exception ex)
            {


            }

        }
        public void DrawSubstring(String s, int offset, int len, int x, int y, int anchor)
        {

            try
            {
                if (s.Length == 0)
                {
                    return;
                }
                // If offset or len runs past the end of s, Substring throws
                // ArgumentOutOfRangeException. The catch absorbs it and nothing is drawn.
                g.DrawString(s.Substring(offset, len), currentFont, new System.Drawing.SolidBrush(GameGraphics.currentColor), x, y);


            }
            catch (Exception ex)
            {


            }

        }
        public void FillRect(int x, int y, int width, int height)
        {
            try
            {
                // Same inclusive overlap test as DrawRect. The fill is done only when the
                // rectangle touches the top clip.
                if (y <= this.nclipStack[this.ncurClip, 1] + this.nclipStack[this.ncurClip, 3]
                    && this.nclipStack[this.ncurClip, 1] <= y + height && x <= this.nclipStack[this.ncurClip, 0]
                    + this.nclipStack[this.ncurClip, 2] && this.nclipStack[this.ncurClip, 0] <= x + width)
                {
                    g.FillRectangle(new SolidBrush(GameGraphics.currentColor), x + this.ntranslateX, y + this.ntranslateY, width, height);

                }


            }
            catch (Exception ex)
            {


            }
        }
        public void FillTriangle(int x1, int y1, int x2, int y2, int x3, int y3)
        {
            try
            {

                // All three vertices are shifted by the current offset before the polygon is
                // filled.
                Point[] points = { new Point(x1 + this.ntranslateX, y1 + this.ntranslateY),
		      new Point(x2 + this.ntranslateX, y2 + this.ntranslateY),
		      new Point(x3 + this.ntranslateX, y3 + this.ntranslateY)};
                g.FillPolygon(new SolidBrush(GameGraphics.currentColor), points);

            }
            catch (Exception ex)
            {


            }
        }

        public void SetColor(Color c)
        {
            currentColor = c;
        }
        public void SetFont(Font font)
        {
            currentFont = font;
        }
        public Font Getfont()
        {
            return currentFont;
        }
        /// <summary>
        /// The clip getters read the top row of the stack, untranslated.
        /// </summary>
        public int GetClipX()
        {
            return nclipStack[ncurClip, 0];
        }
        public int GetClipY()
        {
            return nclipStack[ncurClip, 1];
        }
        public int GetClipWidth()
        {
            return nclipStack[ncurClip, 2];
        }
        public int GetClipHeight()
        {
            return nclipStack[ncurClip, 3];
        }
        public void SetColor(int r, int g1, int b)
        {
            // FromArgb with three values gives an opaque colour. Values outside 0 to 255 throw
            // ArgumentException, and nothing here catches it.
            currentColor = Color.FromArgb(r, g1, b);
        }
        public Color GetColor()
        {
            return currentColor;
        }
        public void Translate(int xOffset, int yOffset)
        {
            // Offsets add up: two calls of Translate(10, 0) give ntranslateX 20. Only SetGraphics
            // resets them.
            ntranslateX += xOffset;
            ntranslateY += yOffset;
        }
        public int GetTranslateX()
        {
            return ntranslateX;
        }
        public int GetTranslateY()
        {
            return ntranslateY;
        }
    }
}
