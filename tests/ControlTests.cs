/*
 * Drives the custom web controls through full requests to ControlsPage, which builds a different
 * control tree for each query-string case, and checks the rendered HTML. GET requests check the
 * first render. Posts replay form fields, view state or button names to exercise postback
 * handling. CheckControlRules runs through WebHost.Run so that HttpContext.Current is set, which
 * the flood gate needs for the client address. It ends by swapping that context to a second
 * address. ControlsPage calls Validate only on postback, so the validator cases report failures
 * only after a post.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using TorviVia.Security;
using TorviVia.Web.Controls;
using Xunit;

namespace TorviVia.Tests
{
    public class ControlTests
    {
        [Fact]
        public void SumFieldFooterShowsSumCountAndAverage()
        {
            string page = WebHost.Request("controls.axd", "case=sum", "127.0.0.1");

            // Each bound row renders its own amount; 10 is the first item's.
            Assert.Contains("<td>10</td>", page);
            // Footer values: 10 + 20 + 45 = 75, a count of 3, and 75 / 3 = 25. The page binds the
            // grid twice, so these totals also show that a second DataBind does not add to the
            // first.
            Assert.Contains("Totals<br/>Sum: 75<br>Count: 3<br>Average: 25", page);
        }

        [Fact]
        public void WrappingCheckBoxListSelectsValuesAndWritesLabelsInOwnCells()
        {
            string page = WebHost.Request("controls.axd", "case=checkboxes", "127.0.0.1");

            // plain starts with SelectedValues b, so item 1 (value b) is checked. Its label goes
            // into the next table cell, with the ampersand HTML-encoded.
            Assert.Matches("<input id=\"plain_1\" type=\"checkbox\" name=\"plain\\$1\" checked=\"checked\" value=\"b\" />\\s*</td><td><label for=\"plain_1\">B &amp; b</label>", page);
            Assert.DoesNotMatch("id=\"plain_0\"[^>]*checked", page);
            // The selection given through an item object resolves to code c, which is item 2.
            Assert.Matches("id=\"member_2\"[^>]*checked", page);
            Assert.DoesNotMatch("id=\"member_1\"[^>]*checked", page);
            // The PreRender handler attached by the page must still fire and write into the result
            // label.
            Assert.Contains("PreRender raised", page);

            // Ticks plain_0 and member_1 as a browser posts them back: each with its input's value.
            string Posted(string name) => "&" + name + "=" + Uri.EscapeDataString(Regex.Match(page, "name=\"" + Regex.Escape(name) + "\"[^>]*value=\"([^\"]*)").Groups[1].Value);
            // The post carries the rendered view state but omits plain$1. Posted checkboxes
            // therefore replace the initial SelectedValues: plain_0 becomes checked and plain_1 is
            // cleared.
            page = WebHost.Post("controls.axd", "case=checkboxes", "__EVENTTARGET=" + Posted("__VIEWSTATE") + Posted("plain$0") + Posted("member$1"));
            Assert.Matches("id=\"plain_0\"[^>]*checked", page);
            Assert.DoesNotMatch("id=\"plain_1\"[^>]*checked", page);
            Assert.Matches("id=\"member_1\"[^>]*checked", page);
            // member_2 was the initial selection, but only member$1 was posted, so both member_0
            // and member_2 end unchecked.
            Assert.DoesNotMatch("id=\"member_[02]\"[^>]*checked", page);
        }

        [Fact]
        public void RollOverButtonRendersImageAndRolloverScript()
        {
            string page = WebHost.Request("controls.axd", "case=rollover", "127.0.0.1");

            // Both image URLs are app-relative. The mouse handlers swap the src of the image named
            // after the control's client ID plus _img, using the root-resolved URL, with the
            // quotes encoded as &#39;.
            Assert.Contains("OnMouseOver=\"document.all[&#39;roll_img&#39;].src = &#39;/on.png&#39;", page);
            Assert.Contains("OnMouseOut=\"document.all[&#39;roll_img&#39;].src = &#39;/off.png&#39;", page);
            // The img tag keeps a page-relative src, and Text becomes its alt text.
            Assert.Contains("<img name=\"roll_img\" src=\"off.png\" alt=\"Go\" />", page);
            // With no image URL, the button renders as a plain link showing Text.
            Assert.Contains(">Text only</a>", page);
        }

        [Fact]
        public void SearchBoxRaisesEventWithTrimmedTextOrRedirects()
        {
            // Body of a search-button click; each check appends the URL-encoded text box value,
            // where + stands for a space.
            const string click = "__EVENTTARGET=&__VIEWSTATE=&search%24butSearchSearchBox=Search&search%24txtSearchTextSearchBox=";

            // Surrounding spaces are trimmed before the event is raised, so " my query " arrives
            // as "my query".
            Assert.Contains("Searched: [my query]", WebHost.Post("controls.axd", "case=search", click + "+my+query+"));
            // The redirect case attaches no SearchTextSubmitted handler, so the box redirects to a
            // search page carrying the query.
            Assert.Contains("Search.aspx?search=my+query", WebHost.Post("controls.axd", "case=redirect", click + "my+query"));
            // A single space trims to empty, and without SearchWithEmptyQuery no event is raised.
            Assert.DoesNotContain("Searched:", WebHost.Post("controls.axd", "case=search", click + "+"));
            // emptysearch sets SearchWithEmptyQuery, so the empty text is still submitted.
            Assert.Contains("Searched: []", WebHost.Post("controls.axd", "case=emptysearch", click + "+"));
        }

        [Fact]
        public void ValidatorExtensionMarksLabelAndControlOfFailingValidator()
        {
            // An empty name makes the required field validator fail when the page validates the
            // postback.
            const string post = "__EVENTTARGET=&__VIEWSTATE=&name=";

            string page = WebHost.Post("controls.axd", "case=validator", post);
            // The label named by the validator's validatorLabel attribute gets the error class,
            // and the validated text box gets a red solid border.
            Assert.Contains("class=\"errorLabel\"", page);
            Assert.Contains("border-color:Red;border-style:Solid;", page);

            // When validatorLabel names no control on the page, the page shows an error naming
            // both the missing label and the validator.
            Assert.Contains("The label missing for Validator required could not be found", WebHost.Post("controls.axd", "case=validator&label=missing", post));
        }

        [Fact]
        public void ControlRulesWithinRequest()
        {
            WebHost.Run(CheckControlRules, "default.aspx", "", "10.0.0.1");
        }

        private static void CheckControlRules()
        {
            // The wrapping list supports only table layout; setting Flow throws.
            Assert.Throws<NotSupportedException>(() => new WrappingCheckBoxList().RepeatLayout = RepeatLayout.Flow);

            var writer = new StringWriter();
            // The address is split at @. The domain goes into a script string, and the local part
            // must not appear raw with its quote.
            new MaskedEmailDisplayText { Email = "ann'o@example.org" }.RenderControl(new HtmlTextWriter(writer));
            Assert.Contains("domain = '@example.org';document.write('ann", writer.ToString());
            Assert.DoesNotContain("ann'o", writer.ToString());
            writer = new StringWriter();
            // A value without @ renders nothing at all.
            new MaskedEmailDisplayText { Email = "nobody" }.RenderControl(new HtmlTextWriter(writer));
            Assert.Equal("", writer.ToString());

            var bag = new StateBag();
            bag["count"] = 5;
            // GetValue returns the stored value typed as requested. A missing key yields the
            // supplied default.
            Assert.Equal(5, bag.GetValue<int>("count"));
            Assert.Equal(9, bag.GetValue("missing", 9));
            // count holds an int, so asking for a string gives the default rather than a
            // conversion.
            Assert.Equal("none", bag.GetValue("count", "none"));

            // Allows three calls per minute for each client address; once the limit is passed, the
            // factory builds the exception from the address.
            var gate = new FloodGate(TimeSpan.FromMinutes(1), 3, address => new FloodingException(address));
            gate.Assert();
            // The false call still counts toward the limit: the fourth call overall is the one
            // that throws.
            gate.Assert(false);
            gate.Assert();
            // The message is the tracked client address, as passed to the factory.
            Assert.Equal("10.0.0.1", Assert.Throws<FloodingException>(() => gate.Assert()).Message);
            // A request from another address starts its own count, so the same gate lets it
            // through.
            HttpContext.Current = WebHost.CreateContext("default.aspx", "", "10.0.0.2");
            gate.Assert();
        }
    }

    /// <summary>
    /// Pages of the test's own, built in code for the case the query names.
    /// </summary>
    public class ControlsPage : Page
    {
        /// <summary>
        /// Bound row type: Amount feeds SumField, and Code serves as both list value and text.
        /// </summary>
        private class Item
        {
            public decimal Amount { get; set; }
            public string Code { get; set; }
        }

        /// <summary>
        /// Event handlers write into this label, so tests can see in the page that an event fired.
        /// </summary>
        private readonly Label _result = new Label { ID = "result" };

        /// <summary>
        /// The tree is built in OnInit so the controls exist before view state and post data are
        /// loaded on postback.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Form actions and app-relative URLs such as ~/off.png resolve against this path.
            AppRelativeVirtualPath = "~/controls.axd";
            // Lets the hand-built test posts through, since they carry no event validation data.
            EnableEventValidation = false;
            var form = new HtmlForm();
            Controls.Add(form);
            form.Controls.Add(_result);
            var items = new[] { new Item { Amount = 10, Code = "a" }, new Item { Amount = 20, Code = "b" }, new Item { Amount = 45, Code = "c" } };

            switch (Request.QueryString["case"])
            {
                case "sum":
                    var grid = new GridView { ShowFooter = true, AutoGenerateColumns = false, DataSource = items };
                    grid.Columns.Add(new SumField { DataField = "Amount", ShowCount = true, ShowAverage = true, LabelSum = "Sum", LabelCount = "Count", LabelAverage = "Average", FooterText = "Totals" });
                    form.Controls.Add(grid);
                    grid.DataBind();
                    grid.DataBind(); // again, as a sort handler would
                    break;
                case "checkboxes":
                    var plain = new WrappingCheckBoxList { ID = "plain", SelectedValues = new[] { "b" } };
                    plain.Items.Add(new ListItem("A", "a"));
                    plain.Items.Add(new ListItem("B & b", "b"));
                    // SelectedValues holds an item object, and SelectedValuesDataMember tells the
                    // list to read that object's Code, c, as the value to select.
                    var member = new WrappingCheckBoxList { ID = "member", DataSource = items, DataValueField = "Code", DataTextField = "Code", SelectedValues = new[] { items[2] }, SelectedValuesDataMember = "Code" };
                    plain.PreRender += (sender, args) => _result.Text = "PreRender raised";
                    form.Controls.Add(plain);
                    form.Controls.Add(member);
                    plain.DataBind();
                    member.DataBind();
                    break;
                case "rollover":
                    form.Controls.Add(new RollOverButton { ID = "roll", ImageUrl = "~/off.png", ImageOnUrl = "~/on.png", Text = "Go" });
                    form.Controls.Add(new RollOverButton { ID = "text", Text = "Text only" });
                    break;
                case "validator":
                    form.Controls.Add(new TextBox { ID = "name" });
                    form.Controls.Add(new Label { ID = "nameLabel", Text = "Name" });
                    var validator = new RequiredFieldValidator { ID = "required", ControlToValidate = "name" };
                    // The label to mark defaults to nameLabel; the label query value replaces it
                    // so that a missing label can be tested.
                    validator.Attributes["validatorLabel"] = Request.QueryString["label"] ?? "nameLabel";
                    form.Controls.Add(validator);
                    // A second validator that carries no validatorLabel attribute.
                    form.Controls.Add(new CustomValidator { ID = "custom" });
                    form.Controls.Add(new ValidatorExtension());
                    break;
                default:
                    // Every case not matched above lands here, including search, redirect and
                    // emptysearch.
                    var search = new SearchBox { ID = "search", SearchWithEmptyQuery = Request.QueryString["case"] == "emptysearch" };
                    if (Request.QueryString["case"] != "redirect")
                    {
                        search.SearchTextSubmitted += (sender, args) => _result.Text = "Searched: [" + args.SearchText + "]";
                    }
                    form.Controls.Add(search);
                    break;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (IsPostBack)
            {
                // Validation runs only on postback, so validators report failures only after a
                // post.
                Validate();
            }
        }
    }
}
