// Stand-in for the CRM back ends (legacy API, new API) and their sign-in page; see Server.cs.
var server = CrmServer.Server.Start(args);
server.WaitForShutdown();
