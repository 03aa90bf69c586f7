// Stand-in for the RDownload app's desktop service script; a placeholder.
