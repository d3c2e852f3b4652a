/*
 * Composite control with a text box and a button that submits a search. A click either raises
 * SearchTextSubmitted with the trimmed text or, when nothing listens, redirects to a search page
 * with the text in the query string.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace TorviVia.Web.Controls
{
	public class SearchBox : Control, INamingContainer
	{
		#region create controls
		protected override void CreateChildControls()
		{
			searchText.ID = "txtSearchTextSearchBox";
			searchText.Attributes.Add("name", "searchtext");

			if (!string.IsNullOrEmpty(this.CssClassTextBox))
			    searchText.CssClass = this.CssClassTextBox;

			Controls.Add(searchText);

			searchButton.ID = "butSearchSearchBox";
			searchButton.Text = "Search";
			searchButton.CausesValidation = false;


			if (!string.IsNullOrEmpty(this.CssClassButton))
				searchButton.CssClass = this.CssClassButton;

			// A custom caption replaces the "Search" set above.
			searchButton.Text = (string.IsNullOrEmpty(this.TextButton) ? "Search" : this.TextButton);

			Controls.Add(searchButton);

			searchButton.Click += this.searchButton_Click;

			PageTools.TieButton(Page, searchText, searchButton); 

		
		}
		#endregion

        #region properties
	    public string CssClassTextBox { get; set; }

        public string CssClassButton { get; set; }

        public string TextButton { get; set; }

	    public string SearchPageUrl { get; set; }

	    public string SearchPageQueryStringParameter { get; set; }

        public bool? SearchWithEmptyQuery { get; set; }
        #endregion

        #region events
		/// <summary>
		/// Created with the control, so they exist before CreateChildControls adds them to the
		/// tree.
		/// </summary>
		protected TextBox searchText = new TextBox();
		protected Button  searchButton = new Button();

		protected void searchButton_Click(object sender, EventArgs e)
		{
		    // Trimming means text of only spaces counts as empty.
		    var text = searchText.Text.Trim();
            // Empty text goes through only when SearchWithEmptyQuery is true; left unset it counts
            // as false.
            if (!string.IsNullOrEmpty(text) || (string.IsNullOrEmpty(text) && SearchWithEmptyQuery.HasValue && SearchWithEmptyQuery.Value))
            {
                // A subscriber takes over completely, and no redirect happens.
                if (this.SearchTextSubmitted != null)
                {
                    var args = new SearchBoxEventArgs();
                    args.SearchText = text;
                    this.SearchTextSubmitted(this, args);
                }
                else
                {
                    // With both properties unset, the text "red shoes" leads to
                    // "~/Search.aspx?search=red+shoes".
                    string searchUrl = string.IsNullOrEmpty(SearchPageUrl) ? "~/Search.aspx" : SearchPageUrl;
                    string queryParam = string.IsNullOrEmpty(SearchPageQueryStringParameter) ? "search" : SearchPageQueryStringParameter;
                    Page.Response.Redirect(string.Format("{0}?{1}={2}", searchUrl, queryParam, HttpUtility.UrlEncode(text)));    
                }
            }
		}

		public event SearchBoxEventHandler SearchTextSubmitted;
		#endregion
	}

    public class SearchBoxEventArgs : EventArgs
    {
        #region Properties
        public string SearchText { get; set; }
        #endregion

    }
}
