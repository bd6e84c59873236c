// Stand-in for a PJLink projector: placeholder entry point, filled in by the foundation issue.
return 0;
