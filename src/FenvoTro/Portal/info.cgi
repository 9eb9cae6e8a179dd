#!/bin/sh
# A CGI script run by the portal's "system" handler
echo "<html><body>Query: $QUERY_STRING from $REMOTE_ADDR</body></html>"
