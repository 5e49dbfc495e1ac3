// Starts the stand-ins; their listener threads keep the program running.
SqlServerStub.Start("Host=/var/run/postgresql;Database=flow;Username=root");
