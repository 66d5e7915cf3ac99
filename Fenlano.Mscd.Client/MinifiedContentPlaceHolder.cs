/*
 * Does for a master-page content region what MinifiedContainer does for arbitrary children. In
 * debug mode without TestMinify the content is rendered untouched. Otherwise it is rendered into a
 * buffer, the full text goes to the minifier for ContentType (JavaScript unless set otherwise),
 * and only the result reaches the page.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Fenlano.Mscd.Client
{
    [ToolboxData("<{0}:MinifiedContentPlaceHolder runat=\"server\"></{0}:MinifiedContentPlaceHolder>")]
    [ToolboxItem(false)]
    public class MinifiedContentPlaceHolder : ContentPlaceHolder {
        public MinifiedContentPlaceHolder() {
            ContentType = StaticFile.ContentTypes.JavaScript;
        }


        public StaticFile.ContentTypes ContentType { get; set; }
        public bool TestMinify { get; set; }

        protected override void Render(HtmlTextWriter writer) {
            if (Context.IsDebuggingEnabled && !TestMinify) {
                base.Render(writer);
                return;
            }

            // The region's child markup is gathered whole, so minifier rules can match across
            // neighbouring controls.
            StringBuilder sb = new StringBuilder();
            using (HtmlTextWriter htmlWriter = new HtmlTextWriter(new StringWriter(sb))) {
                base.Render(htmlWriter);
            }

            writer.Write(MinifiedControlsHelper.Minify(ContentType, sb.ToString()));
        }
    }
}
