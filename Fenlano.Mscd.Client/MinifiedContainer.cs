/*
 * Outside debug mode, or when TestMinify is set, this control renders its children into a string
 * first and writes them out minified by ContentType, which defaults to JavaScript.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Fenlano.Mscd.Client
{
[ToolboxData("<{0}:MinifiedContainer runat=\"server\"></{0}:MinifiedContainer>")]
[ToolboxItem(false)]
public class MinifiedContainer : Control
{
    public MinifiedContainer()
    {
        ContentType = StaticFile.ContentTypes.JavaScript;

    }


    public StaticFile.ContentTypes ContentType { get; set; }
    public bool TestMinify { get; set; }

    protected override void Render(HtmlTextWriter writer)
    {
        if (Context.IsDebuggingEnabled && !TestMinify)
        {
            base.Render(writer);
            return;
        }

        // The children are buffered here because the minifier needs the whole text at once.
        StringBuilder sb = new StringBuilder();
        using (HtmlTextWriter htmlWriter = new HtmlTextWriter(new StringWriter(sb)))
        {
            base.Render(htmlWriter);
        }

        writer.Write(MinifiedControlsHelper.Minify(ContentType, sb.ToString()));
    }
}
}
