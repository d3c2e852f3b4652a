using System;
using System.Security.Cryptography;
using System.Text;
using System.Web.UI.WebControls;

namespace TorviVia.Web.Controls
{
    /// <summary>
    /// Image that shows a new random token each time it renders, drawn by CaptchaImageHandler. On
    /// postback a page compares the visitor's answer with GetToken(Key).
    /// </summary>
    public class CaptchaImage : Image
    {
        private const string TokenCharacters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public CaptchaImage()
        {
            CaptchaImageHandler = "~/captcha.axd";
        }

        /// <summary>
        /// The URL where the site maps CaptchaImageHandler.
        /// </summary>
        public string CaptchaImageHandler { get; set; }

        /// <summary>
        /// The key of the token that was rendered last.
        /// </summary>
        public string Key
        {
            get { return ViewState.GetValue<string>("Key"); }
            private set { ViewState.SaveValue("Key", value); }
        }

        /// <summary>
        /// Null for an unknown or expired key.
        /// </summary>
        public static string GetToken(string key)
        {
            Guid id;
            if (!Guid.TryParse(key, out id))
            {
                return null;
            }

            return StaticState.Retrieve<string>(id);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            Key = StaticState.Store(CreateToken(), TimeSpan.FromMinutes(5)).ToString();
            ImageUrl = string.Format("{0}?key={1}&width={2}&height={3}", CaptchaImageHandler, Key,
                (int)Width.Value, (int)Height.Value);
        }

        private string CreateToken()
        {
            var bytes = new byte[5];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            var token = new StringBuilder();
            foreach (byte b in bytes)
            {
                token.Append(TokenCharacters[b % TokenCharacters.Length]);
            }

            return token.ToString();
        }
    }
}
