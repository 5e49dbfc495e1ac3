// Starts the stand-ins; their listener threads keep the program running.
FlowServiceStub.Start();
SqlServerStub.Start("Host=/var/run/postgresql;Database=flow;Username=root");
