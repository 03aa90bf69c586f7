// Stand-in for the RDownload app's release plug-in script; a placeholder.
