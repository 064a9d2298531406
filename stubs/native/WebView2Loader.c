/* Stand-in for WebView2Loader.dll on systems without WebView2: Program.Main only loads it, and the
   managed stand-in (stubs/webview2) never calls into it, so it exports nothing. */
