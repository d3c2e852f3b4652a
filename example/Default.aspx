<%@ Page Language="C#" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.QueryString["fail"] != null)
        {
            throw new InvalidOperationException("Example error", new ArgumentException("The cause of the example error"));
        }
    }

    protected void Search_Submitted(object sender, TorviVia.Web.Controls.SearchBoxEventArgs e)
    {
        searchResult.Text = "You searched for: " + e.SearchText;
    }

    protected void Check_Click(object sender, EventArgs e)
    {
        bool matched = string.Equals(answer.Text.Trim(), TorviVia.Web.Controls.CaptchaImage.GetToken(captcha.Key), StringComparison.OrdinalIgnoreCase);
        answerResult.Text = matched ? "The answer matched." : "The answer did not match.";
    }
</script>
<html>
<head><title>TorviVia example</title></head>
<body>
    <form runat="server">
        <p><tv:SearchBox ID="search" runat="server" OnSearchTextSubmitted="Search_Submitted" />
            <asp:Label ID="searchResult" runat="server" /></p>
        <p><tv:CaptchaImage ID="captcha" runat="server" Width="200" Height="60" /><br />
            <asp:TextBox ID="answer" runat="server" />
            <asp:Button ID="check" runat="server" Text="Check" OnClick="Check_Click" />
            <asp:Label ID="answerResult" runat="server" /></p>
        <p><a href="Default.aspx?fail=1">Raise an unhandled error</a> |
            <a href="exceptions.axd">Exception log</a></p>
    </form>
</body>
</html>
