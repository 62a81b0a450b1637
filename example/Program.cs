/*
 * Runs one request, built from the arguments, through CustomBootstrapper and prints the status
 * code, the headers and the body.
 */
using Common.NancyServiceInfrastructure;
using Nancy;

var bootstrapper = new CustomBootstrapper(args[0], new Uri(args[1]));
bootstrapper.Initialise();
var request = new Request(args[2], args[3]);
foreach (var header in args[4..])
{
    var parts = header.Split(':', 2);
    request.Headers[parts[0]] = parts[1].Trim();
}

var response = bootstrapper.HandleRequest(request).Response;
Console.WriteLine((int)response.StatusCode);
foreach (var header in response.Headers)
{
    Console.WriteLine($"{header.Key}: {header.Value}");
}

Console.WriteLine(response.Body);
