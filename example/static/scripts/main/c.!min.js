var keptAsIs = true;   // shipped minified already, so bundled as it is
