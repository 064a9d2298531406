// Stand-in for the WebView2 package's WinForms control, for systems that have no WebView2 runtime.
// It shows the address of the open document instead of rendering it; the document itself is
// opened by the Core stand-in (CoreWebView2.cs).
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly Label address = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        Uri source;

        public WebView2()
        {
            Controls.Add(address);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { return source; }
            set
            {
                if (CoreWebView2.Navigate(value))
                {
                    source = value;
                    address.Text = value.ToString();
                }
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(action => BeginInvoke(action));
            return Task.FromResult(0);
        }
    }
}
