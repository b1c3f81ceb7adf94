/*
 * Measures and draws text with either a GDI+ system font, when one is set, or a bitmap font made
 * of a glyph sheet image plus a binary descriptor. For the bitmap mode, LoadFontData reads the
 * descriptor into a 256-entry character-to-glyph map and 7-byte glyph records, and LoadFontImage
 * loads the sheet along with the first 4096 raw bytes of its file. The width methods and
 * DrawSubstring share these tables: a width is the sum of each glyph's advance plus
 * ninterCharacterBias, and drawing copies each glyph's rectangle from the sheet, with an optional
 * shadow pass first. SetTextColor recolours the bitmap font by patching the PNG palette in those
 * raw bytes and decoding them again. Failures show an error message, and many of them exit the
 * application.
 */
using System;
using System.Text;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace DDR
{
    public class GameFont
    {
        /// <summary>
        /// Non-null once an image file has been loaded; SetTextColor takes this as the sign that
        /// fontRGBData holds raw PNG bytes, even though the reader is already closed by then.
        /// </summary>
        private StreamReader fontFileStream = null;
        private Image fontImage;
        private Font font;
        private Color textColor = Color.White;
        private Color shadowColor = Color.FromArgb(80, 80, 80);
        private int nshadowOffsetX;
        private int nshadowOffsetY;
        /// <summary>
        /// Header bytes 0 to 2 of the descriptor: glyph height, baseline, and flags whose bit 0
        /// selects whole-sheet drawing (1) over per-glyph rectangles (0).
        /// </summary>
        private int nuniformHeight;
        private int nbaseLinePosition;
        private int nflags;
        /// <summary>
        /// Glyph count from header byte 3. ReadByte caps it at 255, so glyph indices run 0 to 254
        /// and 255 stays free as the missing-glyph marker.
        /// </summary>
        private int nnumChars;
        /// <summary>
        /// Extra pixels added after every present glyph, both when measuring and when drawing.
        /// </summary>
        public int ninterCharacterBias = 0;
        /// <summary>
        /// Seven bytes per glyph: sheet x, sheet y, x offset, y offset, width, height, advance.
        /// </summary>
        public byte[] bfontDesc;
        /// <summary>
        /// Maps the low byte of a character code to a glyph index; 255 means the character has no
        /// glyph.
        /// </summary>
        public byte[] bfontIndexArray;
        /// <summary>
        /// First 4096 bytes of the font image file, patched in place by SetTextColor.
        /// </summary>
        private byte[] fontRGBData;
        private int nfontImageWidth;
        private int nfontImageHeight;
        /// <summary>
        /// Cached measured height of the system font; -1 means it has not been measured yet.
        /// </summary>
        private int systemFontHeight = -1;
        /// <summary>
        /// A 1×1 bitmap used only to obtain a Graphics for MeasureString.
        /// </summary>
        private Bitmap dummyBitmap = new Bitmap(1, 1);

        public GameFont()
        {

        }

        public GameFont(Image fImage)
        {
            if (fImage != null)
                fontImage = fImage;
        }

        public GameFont(Font font)
        {
            this.font = font;
        }

        public GameFont(int face, int style, int height)
        {

        }

        /// <summary>
        /// Switches to system-font mode: every width, height and draw method checks font before the
        /// bitmap tables.
        /// </summary>
        public void LoadFontData(String face, float height, FontStyle style)
        {
            font = new Font(face, height, style);
        }

        /// <summary>
        /// Resolves the name under APP_PATH/res/ and parses the file's stream; a missing file shows
        /// a file-not-found error and exits.
        /// </summary>
        public void LoadFontData(String fontDatafile)
        {
            try
            {
                StreamReader SR = new StreamReader(GlobalConstants.APP_PATH + "/res/" + fontDatafile);
                LoadFontData(SR.BaseStream);
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errFileNotFound);
                Application.DoEvents();
                Application.Exit();
            }
        }

        /// <summary>
        /// Layout: four header bytes, then nnumChars character codes in glyph order, then
        /// nnumChars*7 descriptor bytes. For 3 glyphs that is 4 + 3 + 21 = 28 bytes. The stream is
        /// closed on success.
        /// </summary>
        public void LoadFontData(System.IO.Stream Readstream)
        {
            try
            {
                nuniformHeight = Readstream.ReadByte();
                nbaseLinePosition = Readstream.ReadByte();
                nflags = Readstream.ReadByte();
                nnumChars = Readstream.ReadByte();

                // Mark every code as missing before the listed ones are filled in.
                bfontIndexArray = new byte[256];
                for (int i = 0; i < 256; i++)
                    bfontIndexArray[i] = 255;

                for (int i = 0; i < nnumChars; i++)
                {
                    // Glyph i is the i-th listed code; if a code repeats, the later glyph wins.
                    int index = Readstream.ReadByte();
                    bfontIndexArray[index] = (byte)i;
                }

                bfontDesc = new byte[nnumChars * 7];
                FileManager.ReadStreamFully(Readstream, bfontDesc, nnumChars * 7);
                Readstream.Close();
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errSystemError);
                Application.DoEvents();
                Application.Exit();
            }
        }

        /// <summary>
        /// Stores fImage as the sheet, but the raw bytes used for recolouring come from
        /// res/font.png, so that file must hold the same picture for SetTextColor to produce
        /// matching glyphs.
        /// </summary>
        public void LoadFontImage(Image fImage)
        {
            try
            {
                fontImage = fImage;
                fontFileStream = new StreamReader(GlobalConstants.APP_PATH + "/res/" + "font.png");
                LoadFontImagePixels();
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errFileOperation);
                Application.DoEvents();
                Application.Exit();
            }

        }

        /// <summary>
        /// Opens the file twice: once decoded as the sheet, and once as a raw byte reader for
        /// LoadFontImagePixels.
        /// </summary>
        public void LoadFontImage(String imageFile)
        {
            fontImage = null;

            try
            {
                fontImage = new Bitmap(imageFile);
                fontFileStream = new StreamReader(imageFile);
                LoadFontImagePixels();
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errFileOperation);
                Application.DoEvents();
                Application.Exit();
            }
        }

        ///Routine GetSystemFontHeight
        ///Gets the height of text drawn in the 
        ///current Font's size and typeface
        private int GetSystemFontHeight()
        {
            try
            {
                int nHeight;

                Graphics g = Graphics.FromImage(dummyBitmap);
                // The height of a single "A" as MeasureString reports it, truncated to int.
                nHeight = (int)Math.Abs(g.MeasureString("A", font).Height);
                g.Dispose();
                return nHeight;
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errSystemError);
                Application.DoEvents();
                return -1;
            }
        }

        ///Routine GetHeight
        ///Gets the height of the font
        public int GetHeight()
        {
            try
            {
                // The system font wins if both modes are set, and its height is measured only
                // once. With neither mode loaded, the method falls through to 0.
                if (font != null)
                {
                    if (systemFontHeight == -1)
                        systemFontHeight = GetSystemFontHeight();

                    return systemFontHeight;
                }
                else if (bfontDesc != null)
                    return nuniformHeight;
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errSystemError);
                Application.DoEvents();
                return -1;
            }

            return 0;
        }

        ///Routine SetTextColor
        ///Sets the text color of the current font
        public void SetTextColor(Color Tcolor)
        {
            try
            {
                // Recolouring happens only after a font image file was read. In every case
                // textColor is stored, and the draw paths pass it to g.SetColor.
                if (fontFileStream != null)
                {
                    for (int i = 0; i < 4096; i++)
                    {
                        // Scans for the PNG chunk type PLTE. A chunk is a 4-byte big-endian
                        // length, a 4-byte type, the data and a 4-byte CRC, so the data starts at
                        // i+4 and bytes i+7 to i+9 are palette entry 1 (entry 0 is i+4 to i+6).
                        if ((Convert.ToChar(fontRGBData[i]) == 'P') &&
                            (Convert.ToChar(fontRGBData[i + 1]) == 'L') &&
                            (Convert.ToChar(fontRGBData[i + 2]) == 'T') &&
                            (Convert.ToChar(fontRGBData[i + 3]) == 'E'))
                        {
                            fontRGBData[i + 7] = Tcolor.R;
                            fontRGBData[i + 8] = Tcolor.G;
                            fontRGBData[i + 9] = Tcolor.B;

                            // The palette changed: recompute the PLTE chunk's CRC (over type and data)
                            int nLength = (fontRGBData[i - 4] << 24) | (fontRGBData[i - 3] << 16) | (fontRGBData[i - 2] << 8) | fontRGBData[i - 1];
                            // CRC-32 with the reflected polynomial 0xEDB88320, an all-ones start
                            // value and a final inversion, as PNG defines it; it covers the 4 type
                            // bytes plus nLength data bytes.
                            uint nCrc = 0xFFFFFFFF;
                            for (int j = i; j < i + 4 + nLength; j++)
                            {
                                nCrc ^= fontRGBData[j];
                                for (int k = 0; k < 8; k++)
                                    nCrc = (nCrc & 1) != 0 ? 0xEDB88320 ^ (nCrc >> 1) : nCrc >> 1;
                            }
                            nCrc = ~nCrc;
                            // Written big-endian right after the data. For example, PLTE at i = 37
                            // with nLength 6 puts the length at 33 to 36, the new RGB at 44 to 46
                            // and the CRC at 47 to 50.
                            for (int j = 0; j < 4; j++)
                                fontRGBData[i + 4 + nLength + j] = (byte)(nCrc >> (24 - 8 * j));
                            break;
                        }
                    }

                    // GDI+ needs the source stream kept alive for a Bitmap built from it, so the
                    // decoded image is copied into a new Bitmap before the stream and the
                    // temporary bitmap are disposed.
                    System.IO.MemoryStream MS = new System.IO.MemoryStream(fontRGBData);
                    Bitmap img = new Bitmap(MS);
                    fontImage.Dispose();
                    fontImage = new Bitmap(img);
                    img.Dispose();
                    MS.Dispose();
                }

                textColor = Tcolor;
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errCreateStream);
                Application.DoEvents();
                Application.Exit();
            }
        }

        ///Routine GetTextColor
        ///Gets the color of the text drawn in
        ///the current font
        public Color GetTextColor()
        {
            return textColor;
        }

        ///Routine SetShadowColor
        ///Sets the shadow color of the current font
        public void SetShadowColor(Color Scolor)
        {
            shadowColor = Scolor;
        }

        ///Routine SetShadowOffset
        ///Sets the offset value for both X and Y
        ///co-ordinates of the text
        public void SetShadowOffset(int x, int y)
        {
            // Any non-zero component turns on the extra shadow pass in DrawSubstring.
            nshadowOffsetX = x;
            nshadowOffsetY = y;
        }

        ///Routine CharsWidth
        ///Gets the width of the characters in 
        ///current font.
        public int CharsWidth(char[] ch, int offset, int length)
        {
            try
            {
                int nWidth = 0;

                Graphics g;

                // System-font mode measures the whole run in one call, which can differ from the
                // sum of per-character widths; bitmap mode sums CharWidth.
                if (font != null)
                {
                    g = Graphics.FromImage(dummyBitmap);
                    nWidth = (int)Math.Abs(g.MeasureString(new String(ch, offset, length), font).Width);
                    g.Dispose();
                }
                else
                {
                    for (int index = offset; index < offset + length; index++)
                        nWidth += CharWidth(ch[index]);
                }

                return nWidth;
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errSystemError);
                Application.DoEvents();
                return -1;
            }
        }

        ///Routine CharWidth
        ///Gets the width of the character in 
        ///current font.
        public int CharWidth(char ch)
        {
            try
            {
                int nWidth = 0;
                Graphics g;
                int nCharPosition;

                if (font != null)
                {
                    g = Graphics.FromImage(dummyBitmap);
                    nWidth = (int)Math.Abs(g.MeasureString(ch.ToString(), font).Width);
                    g.Dispose();
                }
                else
                {
                    // Only the low byte of the character is used, so U+0141 looks up the same
                    // glyph as 'A' (0x41). A missing glyph gives width 0, with no bias added.
                    nCharPosition = bfontIndexArray[ch & 0xFF] & 0xFF;
                    if (nCharPosition != 255)
                    {
                        int charDescIndex = nCharPosition * 7;

                        // The width is the advance byte at offset 6, not the drawn glyph width at
                        // offset 4.
                        nWidth = bfontDesc[charDescIndex + 6] & 0xFF;
                        nWidth += ninterCharacterBias;
                    }
                }

                return nWidth;
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errFileOperation);
                Application.DoEvents();
                return -1;
            }
        }

        ///Routine SetInterCharacterBias
        ///adjusts the spacing between 
        ///consecutive characters
        public void SetInterCharacterBias(int n)
        {
            ninterCharacterBias = n;
        }

        ///Routine SubstringWidth
        ///Gets the width of the substring 
        ///in current font.
        public int SubstringWidth(String Str, int start, int len)
        {
            try
            {
                int nWidth = 0;

                Graphics g;

                // Same rules as CharWidth, applied inline per character in bitmap mode.
                if (font != null)
                {
                    g = Graphics.FromImage(dummyBitmap);
                    nWidth = (int)Math.Abs(g.MeasureString(Str.Substring(start, len), font).Width);
                    g.Dispose();
                }
                else
                {
                    for (int index = start; index < start + len; index++)
                    {
                        int ch = Str[index] & 0xFF;

                        int nCharPosition = bfontIndexArray[ch] & 0xFF;

                        if (nCharPosition != 255)
                        {
                            int charDescIndex = nCharPosition * 7;
                            nWidth += bfontDesc[charDescIndex + 6] & 0xFF;
                            nWidth += ninterCharacterBias;
                        }
                    }
                }

                return nWidth;
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errFileOperation);
                Application.DoEvents();
                return -1;
            }
        }

        ///Routine StringWidth
        ///Gets the width of the specified
        ///string in current font.
        public int StringWidth(String Str)
        {
            try
            {
                // A null Str throws here and returns -1; exceptions inside SubstringWidth are
                // handled there.
                return SubstringWidth(Str, 0, Str.Length);
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errSystemError);
                Application.DoEvents();
                return -1;
            }
        }

        ///Routine SubstringWidth
        ///Gets the width of the substring 
        ///in current font.
        public int SubstringWidth(StringBuilder Str, int start, int len)
        {
            try
            {
                int width = 0;

                // Always sums CharWidth, so in system-font mode each character is measured on its
                // own, unlike the String overload.
                for (int index = start; index < start + len; index++)
                    width += CharWidth(Str[index]);

                return width;
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errSystemError);
                Application.DoEvents();
                return -1;
            }
        }

        ///Routine StringWidth
        ///Gets the width of the specified
        ///string in current font.
        public int StringWidth(StringBuilder str)
        {
            try
            {
                return SubstringWidth(str, 0, str.Length);
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errSystemError);
                Application.DoEvents();
                return -1;
            }
        }

        ///Routine DrawString
        ///Draws the text on a display buffer.
        public void DrawString(GameGraphics g, String str, int x, int y, bool Transparent)
        {
            try
            {
                // Anchor 0 sets no flag bits, so x and y are used unchanged as the top-left
                // corner.
                DrawString(g, str, x, y, 0, Transparent);
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errCreateStream);
                Application.DoEvents();
                Application.Exit();
            }
        }

        ///Routine DrawString
        ///Draws the text on a display buffer.
        ///using the anchor point
        public void DrawString(GameGraphics g, String Str, int x, int y, int anchor, bool Transparent)
        {
            try
            {
                DrawSubstring(g, Str, 0, Str.Length, x, y, anchor, Transparent);
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errCreateStream);
                Application.DoEvents();
                Application.Exit();
            }
        }

        ///Routine DrawString
        ///Draws the text on a display buffer.
        public void DrawString(GameGraphics g, StringBuilder str, int x, int y, bool Transparent)
        {
            try
            {
                DrawString(g, str, x, y, 0, Transparent);
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errSystemError);
                Application.DoEvents();
                Application.Exit();
            }
        }

        ///Routine DrawString
        ///Draws the text on a display buffer.
        ///using the anchor point
        public void DrawString(GameGraphics g, StringBuilder Str, int x, int y, int anchor, bool Transparent)
        {
            try
            {
                DrawSubstring(g, Str, 0, Str.Length, x, y, anchor, Transparent);
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errCreateStream);
                Application.DoEvents();
                Application.Exit();
            }
        }

        ///Routine DrawSubstring
        ///Draws the text on a display buffer.
        ///using the anchor point
        public void DrawSubstring(GameGraphics g, StringBuilder s, int offset, int len, int x, int y, int anchor, bool Transparency)
        {
            try
            {
                // Anchors shift the start point by the measured width or by the font height. For
                // example, y = 100 with height 16 and VCENTER gives y = 92.
                if ((anchor & GlobalConstants.RIGHT) != 0)
                    x -= SubstringWidth(s, offset, len);
                else if ((anchor & GlobalConstants.HCENTER) != 0)
                    x -= SubstringWidth(s, offset, len) / 2;

                if ((anchor & GlobalConstants.BOTTOM) != 0)
                    y -= GetHeight();
                if ((anchor & GlobalConstants.VCENTER) != 0)
                    y -= GetHeight() / 2;

                if (font == null)
                {
                    for (int index = offset; index < offset + len; index++)
                    {
                        // A character without a glyph is skipped entirely, so x does not advance
                        // for it.
                        char c = s[index];
                        int ch = c & 0xFF;

                        ch = bfontIndexArray[ch] & 0xFF;
                        if (ch == 255)
                            continue;

                        int charDescIndex = ch * 7;
                        int charXOffset = bfontDesc[charDescIndex + 2] & 0xFF;
                        int charYOffset = bfontDesc[charDescIndex + 3] & 0xFF;
                        int width = bfontDesc[charDescIndex + 4] & 0xFF;
                        int height = bfontDesc[charDescIndex + 5] & 0xFF;
                        int charX = bfontDesc[charDescIndex + 0] & 0xFF;
                        int charY = bfontDesc[charDescIndex + 1] & 0xFF;
                        int advance = bfontDesc[charDescIndex + 6] & 0xFF;

                        // A space is not drawn but still advances by its glyph's advance.
                        if (c != ' ')
                        {
                            if ((nflags & 1) == 0)
                            {
                                // The shadow is drawn before the text so the text lands on top of
                                // it.
                                if (nshadowOffsetX != 0 || nshadowOffsetY != 0)
                                {
                                    g.SetColor(shadowColor);
                                    DrawChar(g, charX, charY,
                                        x + charXOffset + nshadowOffsetX,
                                        y + charYOffset + nshadowOffsetY,
                                        width, height, Transparency);
                                }

                                g.SetColor(textColor);
                                DrawChar(g, charX, charY,
                                    x + charXOffset,
                                    y + charYOffset,
                                    width, height, Transparency);
                            }
                            else
                            {
                                // In whole-sheet mode the entire image is drawn, shifted so that
                                // the glyph's sheet corner (charX, charY) lands at the glyph's
                                // screen position.
                                g.DrawImage(fontImage, x - charX + charXOffset, y - charY + charYOffset,
                                        GlobalConstants.TOP | GlobalConstants.LEFT, true, Color.Transparent);
                            }
                        }

                        // The pen moves by the advance plus the bias, matching how the width
                        // methods measure.
                        x += advance;
                        x += ninterCharacterBias;
                    }
                }
                else
                {
                    g.SetFont(font);
                    for (int index = offset; index < offset + len; index++)
                    {
                        // Draws one character at a time and advances by CharWidth, so the spacing
                        // follows per-character measurement.
                        if (nshadowOffsetX != 0 || nshadowOffsetY != 0)
                        {
                            g.SetColor(shadowColor);
                            g.DrawChar(s[index], x + nshadowOffsetX, y + nshadowOffsetY, GlobalConstants.TOP |
                                            GlobalConstants.LEFT);
                        }

                        g.SetColor(textColor);
                        g.DrawChar(s[index], x, y, GlobalConstants.TOP | GlobalConstants.LEFT);
                        x += CharWidth(s[index]);
                    }
                }

            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errSystemError);
                Application.DoEvents();
                Application.Exit();
            }
        }

        ///Routine DrawSubstring
        ///Draws the text on a display buffer.
        ///using the anchor point
        public void DrawSubstring(GameGraphics g, String s, int offset, int len, int x, int y, int anchor, bool Transparency)
        {
            try
            {
                if ((anchor & GlobalConstants.RIGHT) != 0)
                    x -= SubstringWidth(s, offset, len);
                if ((anchor & GlobalConstants.HCENTER) != 0)
                    x -= SubstringWidth(s, offset, len) / 2;

                if ((anchor & GlobalConstants.BOTTOM) != 0)
                    y -= GetHeight();
                if ((anchor & GlobalConstants.VCENTER) != 0)
                    y -= GetHeight() / 2;

                if (font == null)
                {
                    // Same per-glyph path as the StringBuilder overload: look up, skip missing
                    // glyphs, draw the shadow then the text, and advance.
                    for (int index = offset; index < offset + len; index++)
                    {
                        char c = s[index];
                        int ch = s[index] & 0xFF;

                        ch = bfontIndexArray[ch] & 0xFF;
                        if (ch == 255)
                            continue;

                        int charDescIndex = ch * 7;
                        int charXOffset = bfontDesc[charDescIndex + 2] & 0xFF;
                        int charYOffset = bfontDesc[charDescIndex + 3] & 0xFF;
                        int width = bfontDesc[charDescIndex + 4] & 0xFF;
                        int height = bfontDesc[charDescIndex + 5] & 0xFF;
                        int charX = bfontDesc[charDescIndex + 0] & 0xFF;
                        int charY = bfontDesc[charDescIndex + 1] & 0xFF;
                        int advance = bfontDesc[charDescIndex + 6] & 0xFF;

                        if (c != ' ')
                        {
                            if ((nflags & 1) == 0)
                            {
                                if (nshadowOffsetX != 0 || nshadowOffsetY != 0)
                                {
                                    g.SetColor(shadowColor);
                                    DrawChar(g, charX, charY,
                                        x + charXOffset + nshadowOffsetX,
                                        y + charYOffset + nshadowOffsetY,
                                        width, height, Transparency);
                                }

                                g.SetColor(textColor);
                                DrawChar(g, charX, charY,
                                    x + charXOffset,
                                    y + charYOffset,
                                    width, height, Transparency);
                            }
                            else
                            {
                                g.DrawImage(fontImage, x - charX + charXOffset, y - charY + charYOffset,
                                        GlobalConstants.TOP | GlobalConstants.LEFT, true, Color.Transparent);
                            }
                        }

                        x += advance;
                        x += ninterCharacterBias;
                    }
                }
                else
                {
                    // Hands the whole run to GameGraphics in a single call, shadow first.
                    g.SetFont(font);
                    if (nshadowOffsetX != 0 || nshadowOffsetY != 0)
                    {
                        g.SetColor(shadowColor);
                        g.DrawSubstring(s, offset, len, x + nshadowOffsetX, y + nshadowOffsetY,
                            GlobalConstants.TOP | GlobalConstants.LEFT);
                    }

                    g.SetColor(textColor);
                    g.DrawSubstring(s, offset, len, x, y, GlobalConstants.TOP | GlobalConstants.LEFT);
                }

            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errSystemError);
                Application.DoEvents();
                Application.Exit();
            }
        }

        /// <summary>
        /// Copies the width×height rectangle at (charX, charY) of the sheet to (x, y). Black is set
        /// as the colour key, so black sheet pixels are not painted.
        /// </summary>
        private void DrawChar(GameGraphics g, int charX, int charY, int x, int y, int width, int height, bool Transparency)
        {
            try
            {
                ImageAttributes imageAtt = new ImageAttributes();
                imageAtt.SetColorKey(Color.Black, Color.Black);
                g.DrawTransparentImage(fontImage, x, y, charX, charY, width, height, imageAtt, 0);
                imageAtt.Dispose();
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errOther);
                Application.DoEvents();
                Application.Exit();
            }
        }

        private void DrawTransparentChar(GameGraphics g, int charX, int charY, int x, int y, int width, int height)
        {
            try
            {
                g.DrawImage(fontImage, x, y, charX, charY, width, height);
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errOther);
                Application.DoEvents();
                Application.Exit();
            }
        }

        private Int32 ConvertColor(Int32 color)
        {
            return 10;
        }

        /// <summary>
        /// Records the sheet size and reads at most 4096 raw bytes, leaving the rest zero if the
        /// file is shorter. The reader is closed but the field keeps it, and SetTextColor depends
        /// on that.
        /// </summary>
        private void LoadFontImagePixels()
        {
            try
            {
                nfontImageWidth = fontImage.Width;
                nfontImageHeight = fontImage.Height;
                fontRGBData = new byte[4096];

                if (fontFileStream != null)
                {
                    fontFileStream.BaseStream.Read(fontRGBData, 0, 4096);
                    fontFileStream.Close();
                }
            }
            catch (Exception)
            {
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errCreateStream);
                Application.DoEvents();
                Application.Exit();
            }

        }

    }
}
