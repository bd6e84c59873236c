// Stand-in for the booking backend: placeholder entry point, filled in by the HTTP client issue.
return 0;
