/*
 * Turns a bitmap into a data-URI string; null input, a null conversion result or any exception
 * gives an empty string, and exceptions are logged.
 */
using System;
using System.Drawing;
using Evritra.VantageService.Utilities.LogUtil;

namespace BrivoRix.Common
{
    public static class AppLibraryHelpers
    {
        /// <summary>
        /// Converts Image to Base64 string
        /// </summary>
        /// <param name="imageIcon">Image to be converted</param>
        public static string ImageToBase64(Bitmap imageIcon)
        {
            try
            {
                if (imageIcon == null)
                {
                    return string.Empty;
                }

                var converter = new ImageConverter();
                var imageBytes = (byte[])converter.ConvertTo(imageIcon.Clone(), typeof(byte[]));
                // The prefix always names PNG and keeps a space after the comma, whatever bytes
                // the converter produced.
                return imageBytes != null
                    ? "data:image/png;base64, " + Convert.ToBase64String(imageBytes)
                    : string.Empty;
            }
            catch (Exception e)
            {
                Logger.Error($"Exception in ImageToBase64 conversion {e.Message}");
                return string.Empty;
            }
        }
    }
}
