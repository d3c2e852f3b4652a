/*
 * Link button that can render as an image which swaps to a second image while the mouse is over
 * it, and can carry a plain href. At prerender it adds the href and the mouse scripts and queues
 * the hover image for preloading; at render it emits the image in place of the text.
 */
using System.ComponentModel;
using System;
using System.Web.UI;
using System.Drawing.Design;

namespace TorviVia.Web.Controls
{
    public class RollOverButton : System.Web.UI.WebControls.LinkButton
    {
        private string navigateUrl = null;
        private string imageUrl;
        private string imageOnUrl;

        /// <summary>
        /// Only Click is raised; the base class's validation step and Command event are not run
        /// here.
        /// </summary>
        protected override void RaisePostBackEvent(string eventArgument)
        {
            this.OnClick(System.EventArgs.Empty);
        }

        [Category("Layout"), Editor("System.Web.UI.Design.ImageUrlEditor",
        typeof(UITypeEditor))]
        public string ImageOnUrl
        {
            get
            {
                return imageOnUrl;
            }
            set
            {
                imageOnUrl = value;
            }
        }

        [Category("Layout"), Editor("System.Web.UI.Design.ImageUrlEditor",
        typeof(UITypeEditor))]
        public string ImageUrl
        {
            get
            {
                return imageUrl;
            }
            set
            {
                imageUrl = value;
            }
        }

        [Category("Behavior")]
        public string NavigateUrl
        {
            get
            {
                return navigateUrl;
            }
            set
            {
                navigateUrl = value;
            }

        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (navigateUrl != null)
            {
                // Resolving turns an app-relative path such as "~/Home.aspx" into one the browser
                // can follow.
                Attributes.Add("href", Page.ResolveUrl(navigateUrl));
            }
            // Without both images the button shows its text and has nothing to roll over.
            if (String.IsNullOrEmpty(imageUrl) || String.IsNullOrEmpty(imageOnUrl))
                return;
            // The handlers find the image through the name RenderContents gives it, the client ID
            // plus "_img".
            Attributes.Add("OnMouseOver", "document.all['" + this.ClientID +
            "_img'].src = '" + Page.ResolveUrl(imageOnUrl) +
            "'; window.status = ''; return true;");
            Attributes.Add("OnMouseOut", "document.all['" + ClientID +
            "_img'].src = '" + Page.ResolveUrl(imageUrl) +
            "'; window.status = ''; return true;");
            // Every button adds its hover image to one shared client array, while the preload loop
            // below is registered under a fixed key and type, so it is emitted once per page and
            // loads the whole array.
            ScriptManager.RegisterArrayDeclaration(this, "RollOverImageOn",
            "'" + this.ResolveUrl(imageOnUrl) + "'");

            ScriptManager.RegisterStartupScript(this, this.GetType(), "RollOver OnLoad",
                @"for(i=0; i<RollOverImageOn.length;i++){var rollover_preloadimg = new Image(); rollover_preloadimg.src = RollOverImageOn[i];}",
                true);

        }
        protected override void RenderContents(
        System.Web.UI.HtmlTextWriter writer)
        {
            // With only ImageUrl set the image still renders, just without rollover; its alt text
            // is the button's Text.
            if (!String.IsNullOrEmpty(ImageUrl))
            {
                System.Web.UI.WebControls.Image img = new System.Web.UI.WebControls.Image();
                img.Attributes["name"] = ClientID + "_img";
                img.ImageUrl = ImageUrl;
                img.AlternateText = Text;
                img.Height = Height;
                img.Width = Width;
                img.ToolTip = ToolTip;
                img.RenderControl(writer);
            }
            else
                base.RenderContents(writer);
        }

    }

}
