/*
 * HTTP handler that answers with a JPEG of the text CaptchaImage.GetToken returns for the query's
 * key, drawn centred in black on white and then warped. The text is drawn onto one bitmap, which
 * WarpImage copies pixel by pixel into a second bitmap that is sent.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web;

namespace TorviVia.Web.Controls
{
    public class CaptchaImageHandler : IHttpHandler
    {
        // Far above any captcha, yet small enough that drawing one stays cheap.
        private const int MaximumSize = 1000;

        public void ProcessRequest(HttpContext context)
        {
            int width, height;
            // A missing or non-numeric size fails TryParse and, like a size outside 1 to 1000,
            // ends the request with status 400 before any drawing.
            if (!int.TryParse(context.Request.QueryString["width"], out width) || width < 1 || width > MaximumSize
                || !int.TryParse(context.Request.QueryString["height"], out height) || height < 1 || height > MaximumSize)
            {
                context.Response.StatusCode = 400;
                return;
            }
            string key = context.Request.QueryString["key"];

            string token = CaptchaImage.GetToken(key);

            // No storing and an expiry in the past keep browsers and proxies from reusing an old
            // image.
            context.Response.Cache.SetNoStore();
            context.Response.Cache.SetExpires(DateTime.MinValue);
            context.Response.ContentType = "image/jpeg";
            using (var bmpOut = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bmpOut))
                {
                    g.Clear(Color.White);

                    var rect = new RectangleF(0, 0, width, height);

                    using (var format = new StringFormat(StringFormat.GenericDefault))
                    using (Font ff = new Font("Times New Roman", 25, FontStyle.Bold))
                    using (var brush = new SolidBrush(Color.Black))
                    {
                        format.Alignment = StringAlignment.Center;
                        format.LineAlignment = StringAlignment.Center;

                        g.DrawString(
                            token,
                            ff,
                            brush,
                            rect, format);
                    }

                    using (var bmpTwist = new Bitmap(width, height))
                    {
                        var rand = new Random();
                        // Gives a wave amplitude of 5 to 14 pixels.
                        int distortion = rand.Next(10) + 5;
                        WarpImage(bmpOut, bmpTwist, distortion);


                        bmpTwist.Save(context.Response.OutputStream, ImageFormat.Jpeg);
                    }
                }
            }
        }

        private void WarpImage(Bitmap source, Bitmap dest, double distortion)
        {
            var rand = new Random();

            int height = dest.Height;
            int width = dest.Width;

            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    // Each output pixel reads from a source point shifted along sine and cosine
                    // waves with a period of 128 pixels; with distortion 10, row 32 reads every
                    // pixel from 10 columns to its right.
                    int x = (int)(j + (distortion * Math.Sin(Math.PI * i / 64.0)));
                    int y = (int)(i + (distortion * Math.Cos(Math.PI * j / 64.0)));
                    // Source points that fall outside the image are pulled to column or row zero.
                    if (x < 0 || x >= width) x = 0;
                    if (y < 0 || y >= height) y = 0;
                    var rgb1 = source.GetPixel(x, y);
                    // Only draws of 91 to 99 pass, so about 9 in 100 pixels get a noise color
                    // built from 255 minus the source channels.
                    if (rand.Next(100) > 90)
                    {
                        rgb1 = Color.FromArgb(255 - rgb1.R, 255 - rgb1.B, 255 - rgb1.G);
                    }
                    dest.SetPixel(j, i, rgb1);
                }
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

    }
}
