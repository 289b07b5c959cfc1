/*
 * Plots two data series as line traces in a WriteableBitmap, shown through an Image added to the
 * given canvas. draw truncates x to a pixel column and maps each y from its range to a row, with
 * the range maximum at the top row. draw_as_line then clamps the points and draws segments from
 * the previous point with DrawLine, writing straight into the back buffer between Lock and Unlock.
 * It also marks dirty rectangles so WPF redraws them. prev_x, prev_y1 and prev_y2 carry the last
 * point between calls and start at 0, and a double click clears the plot to black.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;


namespace MyCharts
{
    partial class XYchart
    {
        WriteableBitmap graphBitmap;
        Image image;
        TranslateTransform image_xform;
        int prev_x;
        int prev_y1, prev_y2;

        /// <summary>
        /// Public so the caller can rescale the first series; only points drawn later use the new
        /// range.
        /// </summary>
        public double y1Min = -180;
        public double y1Max =  180;
        /// <summary>
        /// Colours are packed Bgr32 ints, where bits 8 to 15 are green and bits 16 to 23 red, so
        /// series one is green and series two red.
        /// </summary>
        int color1 = 0xFF00;
        double y2Min = -1100;
        double y2Max =  1100;
        int color2 = 0xFF0000;

        /// <summary>
        /// The bitmap and image take their size from canvas.Width and canvas.Height, so the canvas
        /// needs explicit sizes.
        /// </summary>
        public XYchart(Canvas canvas)
        {
            graphBitmap = new WriteableBitmap( (int)canvas.Width, (int)canvas.Height,
                                           96.0, 96.0, PixelFormats.Bgr32, null);
            image = new Image();
            image.Width = (int)canvas.Width;
            image.Height = (int)canvas.Height;
            image.Stretch = Stretch.None;
            image.Source = graphBitmap;
            image_xform = new TranslateTransform();
            image.RenderTransform = image_xform;
            canvas.Children.Add(image);
            canvas.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(canvas_MouseLeftButtonDown);
        }

        private void canvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            if (e.ClickCount == 2)
                clear();
        }

        /// <summary>
        /// A freshly allocated array is all zeros, which in Bgr32 is black; stride is 4 bytes per
        /// pixel times the width.
        /// </summary>
        public void clear()
        {
            int W = graphBitmap.PixelWidth;
            int H = graphBitmap.PixelHeight;
            var rect = new System.Windows.Int32Rect(0, 0, W, H);
            byte[] pixels;
            int stride;
            pixels = new byte[W * 4 * H];   // zero pixels
            stride = 4 * rect.Width;
            pixels[0] = 0;
            graphBitmap.WritePixels(rect, pixels, stride, 0, 0);

        }
        

        public void draw(double x, double y1, double y2)
        {
            // draw new data as a line to previous data point
            // the y1, y2 arguments are in user-defined units
            // and have to be translated to pixels
            int destY1 = (int)(graphBitmap.PixelHeight/(y1Max-y1Min) * (y1Max-y1));
            // Example with a 200-pixel-high bitmap and range -180..180: y1 = 90 maps to 200/360 ×
            // 90 = 50, y1 = 180 to row 0, and y1 = -180 to 200, which draw_as_line clamps to 199.
            int destY2 = (int)(graphBitmap.PixelHeight/(y2Max-y2Min) * (y2Max-y2));

            int destX = (int)x;     // we ignore subpixel symbols, just truncate
            // Resetting the previous point makes draw_as_line plot only a single pixel at the new
            // point, for example when x jumps from 599 back to 0.
            if (Math.Abs(destX - prev_x) > 100)
            {
                // if the jump is too great, don't draw a line connecting the points
                prev_x = destX;
                prev_y1 = destY1;
                prev_y2 = destY2;
            }
            draw_as_line(destX, destY1, destY2);
        }

        /// <summary>
        /// Returns Int32Rect.Empty when both ends coincide; otherwise the rectangle spans the two
        /// points, grows by one pixel on each side and is clamped to the bitmap. For (10,20) to
        /// (15,12), the base is x 10, y 13, width 5, height 8, growing to x 9, y 12, width 7,
        /// height 10.
        /// </summary>
        public Int32Rect dirtyRect(int x1, int y1, int x2, int y2)
        {
            /*
             * According to the documentation, the dirty rectangle
             * is slightly bigger than what we'd expect.  We increase
             * the width and height by two, and we move the origin
             * by subtracting one and clamping against the right and bottom edges
             */
            Int32Rect rect;

            if (x1==x2 && y1==y2)
                rect = Int32Rect.Empty;
            else
            {
                int x, y, width, height;
                // The orientation is always left-to-right, but the y-axis could be up or down
                if (y2 < y1)
                {
                    y = y2+1;
                    height = (y1 - y2);
                }
                else
                {
                    y = y1;
                    height = (y2 - y1);
                }

                if (x2 < x1)
                {
                    x = x2+1;
                    width = (x1 - x2);
                }
                else
                {
                    x = x1;
                    width = (x2 - x1);
                }

                // increase the size of the dirty rectangle
                x--;
                y--;
                width  += 2;
                height += 2;

                // ensure we are in bounds
                x = Math.Max(0, Math.Min(x, graphBitmap.PixelWidth-1));
                y = Math.Max(0, Math.Min(y, graphBitmap.PixelHeight-1));

                width  = Math.Min(width, graphBitmap.PixelWidth - x);
                height = Math.Min(height, graphBitmap.PixelHeight - y);

                rect = new System.Windows.Int32Rect(x, y, width, height);
            }

            return rect;
        }
        /// <summary>
        /// Both series share the clamped x range. The back buffer stays locked from the first
        /// DrawLine until the dirty rectangles are added, and each prev field keeps the unclamped
        /// destination.
        /// </summary>
        private void draw_as_line(int destX, int destY1, int destY2)
        {
            Int32Rect r1, r2;
            graphBitmap.Lock();
            {
                var x0 = prev_x;
                var x1 = destX;
                prev_x = destX;
                x0 = Math.Max(0, Math.Min(x0, graphBitmap.PixelWidth-1) );
                x1 = Math.Max(0, Math.Min(x1, graphBitmap.PixelWidth-1) );

                var y0 = prev_y1;
                var y1 = destY1;
                prev_y1 = destY1;
                y0 = Math.Max(0, Math.Min(y0, graphBitmap.PixelHeight-1));
                y1 = Math.Max(0, Math.Min(y1, graphBitmap.PixelHeight-1));
                DrawLine(x0, y0, x1, y1, color1);

                r1 = dirtyRect(x0, y0, x1, y1);
    
                // second line
                y0 = prev_y2;
                y1 = destY2;
                prev_y2 = destY2;
                y0 = Math.Max(0, Math.Min(y0, graphBitmap.PixelHeight - 1));
                y1 = Math.Max(0, Math.Min(y1, graphBitmap.PixelHeight - 1));
                DrawLine(x0, y0, x1, y1, color2);

                r2 = dirtyRect(x0, y0, x1, y1);

                if (!r1.IsEmpty)
                    graphBitmap.AddDirtyRect(r1);
                if (!r2.IsEmpty)
                    graphBitmap.AddDirtyRect(r2);
            }
            graphBitmap.Unlock();
        }
        /// <summary>
        /// Writes single pixels through WritePixels, which needs no Lock: a green pixel at y1 and a
        /// color2 pixel at y2, with bytes in B, G, R, unused order.
        /// </summary>
        private void draw_with_WritePixels(int destX, int destY1, int destY2)
        {
            var rect = new System.Windows.Int32Rect(0, 0, 1, 1);
            byte[] pixels;
            int stride;
            pixels = new byte[4];
            stride = 4 * rect.Width;
            pixels[0] = 0;
            pixels[1] = 0xFF;
            pixels[2] = 0;
            pixels[3] = 0;

            destX = Math.Max(0, Math.Min(destX, graphBitmap.PixelWidth-1) );
            destY1 = Math.Max(0, Math.Min(destY1, graphBitmap.PixelHeight-1) );
            destY2 = Math.Max(0, Math.Min(destY2, graphBitmap.PixelHeight-1) );

            graphBitmap.WritePixels(rect, pixels, stride, destX, destY1);
            pixels[0] = (byte)(color2 & 0xFF); ;
            pixels[1] = (byte)((color2 >> 8) & 0xFF);
            pixels[2] = (byte)((color2 >> 16) & 0xFF);
            pixels[3] = 0;
            graphBitmap.WritePixels(rect, pixels, stride, destX, destY2);


        }
        /// <summary>
        /// Coordinates are not clamped here, so the caller must pass a point inside the bitmap.
        /// </summary>
        private void draw_in_BackBuffer(int x, int y)
        {
            // fast 
            // very quick drawing into the backbuffer
            graphBitmap.Lock();
            setPixel(x, y, Colors.Red);
            graphBitmap.AddDirtyRect(new Int32Rect(x, y, 1, 1));
            graphBitmap.Unlock();
        }

        /// <summary>
        /// Writes one Bgr32 pixel into the BackBuffer, which the caller has locked.
        /// </summary>
        unsafe private void setPixel(int x, int y, Color color)
        {
            int* imageData = (int*)graphBitmap.BackBuffer;
            imageData[y * graphBitmap.PixelWidth + x] = color.R << 16 | color.G << 8 | color.B;
        }

        /// <summary>
        /// Uses 8.8 fixed point and stops one pixel short of the end point. When the line is wider
        /// than tall, it steps one column at a time and adds the row slope in 1/256 rows; for (0,0)
        /// to (4,2) the slope is 128 and the pixels are (0,0), (1,0), (2,1) and (3,1). Pixels are
        /// written without bounds checks.
        /// </summary>
        unsafe private void DrawLine(int x1, int y1, int x2, int y2, int color)
        {
            int imageWidth = graphBitmap.PixelWidth;
            int* imageData = (int*)graphBitmap.BackBuffer;
            int deltax = x2 - x1;
            int deltay = y2 - y1;
            int inc1, inc2;
            if (deltay >= 0)
            {
                inc2 = 256;
                inc1 = deltay;
            }
            else
            {
                inc2 = -256;
                inc1 = -deltay;
            }

            int step, inc;
            if (deltax >= 0)
            {
                step = 1;
                inc = deltax;
            }
            else
            {
                step = -1;
                inc = -deltax;
            }

            int x, dec, i, k;

            if (inc > inc1)
            {
                dec = (deltay << 8) / inc;
                x = y1 << 8;
                for (i = 0; i < inc; i++)
                {
                    k = (x >> 8) * imageWidth + x1;
                    imageData[k] = color;
                    x1 += step;
                    x += dec;
                }
            }
            else
            {
                // Reached only when both deltas are zero, so the loop writes one pixel at (x1,
                // y1).
                if (inc1 == 0)
                {
                    // Render a completely horizontal line to remove dotted effect
                    int baseStart = y1 * imageWidth;
                    for (i = x1; i <= x2; i++)
                        imageData[baseStart + i] = color;
                }
                else
                {
                    // The original algorithm (might draw more than expected)
                    dec = (deltax << 8) / inc1;
                    // Shift binds looser than addition, so the whole pixel index is scaled by 256.
                    // Each step adds one row (±256 × width) plus the column slope; for example,
                    // (0,0) to (1,4) at width 100 gives indices 0, 100, 200 and 300.
                    int startLine = x1 + y1 * imageWidth << 8;
                    int inc3 = inc2 * imageWidth + dec;
                    for (i = 0; i < inc1; i++)
                    {
                        imageData[startLine >> 8] = color;
                        startLine += inc3;
                    }
                }
            }
        }



    }
}
