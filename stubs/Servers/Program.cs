// Stand-in for the calendar web services, listening on 127.0.0.1 with data from a JSON file:
//   EWS FindItem at /EWS/Exchange.asmx (Basic credentials checked, items filtered by the calendar view);
//   Google Calendar v3 at /calendar/v3/: users/me/calendarList and calendars/{id}/events (bearer token
//   checked, events overlapping timeMin..timeMax).
// Usage: Servers DATA.json [PORT]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace Servers
{
    public static class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";

        public static void Main(string[] args)
        {
            using var data = JsonDocument.Parse(File.ReadAllText(args[0]));
            var port = args.Length > 1 ? int.Parse(args[1]) : 8790;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"listening on http://127.0.0.1:{port}/");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    var path = context.Request.Url.AbsolutePath;
                    // Any request whose path ends in the EWS endpoint is answered as FindItem, and
                    // a body without exactly one CalendarView fails in Single() as a plain-text
                    // 500, whereas real EWS serves many operations there and reports failures as
                    // SOAP faults.
                    var (status, contentType, body) = path.EndsWith("/EWS/Exchange.asmx", StringComparison.OrdinalIgnoreCase)
                        ? FindItem(data.RootElement.GetProperty("ews"), context.Request)
                        : path.StartsWith("/calendar/v3/", StringComparison.Ordinal)
                            ? Calendar(data.RootElement.GetProperty("google"), context.Request, path["/calendar/v3/".Length..])
                            : (404, "text/plain", "not found");
                    Reply(context.Response, status, contentType, body);
                }
                catch (Exception ex)
                {
                    Reply(context.Response, 500, "text/plain", ex.Message);
                }
            }
        }

        private static void Reply(HttpListenerResponse response, int status, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            if (status == 401)
                response.AddHeader("WWW-Authenticate", "Basic realm=\"EWS\"");
            response.OutputStream.Write(bytes);
            response.Close();
        }

        private static (int, string, string) Calendar(JsonElement google, HttpListenerRequest request, string path)
        {
            if (request.Headers["Authorization"] != "Bearer " + google.GetProperty("token").GetString())
                return (401, "application/json", "{\"error\":{\"code\":401,\"message\":\"Invalid Credentials\"}}");

            var calendars = google.GetProperty("calendars").EnumerateArray().ToList();
            if (path == "users/me/calendarList")
                return (200, "application/json", JsonSerializer.Serialize(new
                {
                    items = calendars.Select(c => new { id = c.GetProperty("id").GetString(), summary = c.GetProperty("summary").GetString(), backgroundColor = c.GetProperty("backgroundColor").GetString() })
                }));

            var parts = path.Split('/');
            var calendar = calendars.SingleOrDefault(c => parts.Length == 3 && parts[0] == "calendars" && parts[2] == "events" && c.GetProperty("id").GetString() == Uri.UnescapeDataString(parts[1]));
            if (calendar.ValueKind == JsonValueKind.Undefined)
                return (404, "application/json", "{\"error\":{\"code\":404,\"message\":\"Not Found\"}}");

            var from = DateTimeOffset.Parse(request.QueryString["timeMin"]);
            var to = DateTimeOffset.Parse(request.QueryString["timeMax"]);
            static DateTimeOffset Moment(JsonElement time) => time.TryGetProperty("dateTime", out var dateTime)
                ? DateTimeOffset.Parse(dateTime.GetString())
                : new DateTimeOffset(DateTime.Parse(time.GetProperty("date").GetString()), TimeSpan.Zero);
            var events = calendar.GetProperty("events").EnumerateArray()
                .Where(e => Moment(e.GetProperty("start")) < to && Moment(e.GetProperty("end")) > from)
                .Select(e => e.GetRawText());
            // All overlapping events come back in one response with no nextPageToken, and query
            // parameters other than timeMin and timeMax are ignored, whereas Google Calendar pages
            // its results and honours maxResults, pageToken, singleEvents and orderBy.
            return (200, "application/json", "{\"items\":[" + string.Join(",", events) + "]}");
        }

        private static (int, string, string) FindItem(JsonElement ews, HttpListenerRequest request)
        {
            var expected = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ews.GetProperty("user").GetString()}:{ews.GetProperty("password").GetString()}"));
            if (request.Headers["Authorization"] != "Basic " + expected)
                return (401, "text/plain", "unauthorized");

            using var reader = new StreamReader(request.InputStream);
            var view = XDocument.Parse(reader.ReadToEnd()).Descendants(M + "CalendarView").Single();
            var from = DateTime.Parse((string)view.Attribute("StartDate")).ToUniversalTime();
            var to = DateTime.Parse((string)view.Attribute("EndDate")).ToUniversalTime();

            var items = ews.GetProperty("items").EnumerateArray()
                .Where(item => item.GetProperty("start").GetDateTime().ToUniversalTime() < to && item.GetProperty("end").GetDateTime().ToUniversalTime() > from)
                .Select(item => new XElement(T + "CalendarItem",
                    new XElement(T + "ItemId", new XAttribute("Id", item.GetProperty("id").GetString())),
                    new XElement(T + "Subject", item.GetProperty("subject").GetString()),
                    item.TryGetProperty("categories", out var categories)
                        ? new XElement(T + "Categories", categories.EnumerateArray().Select(c => new XElement(T + "String", c.GetString())))
                        : null,
                    new XElement(T + "Start", item.GetProperty("start").GetDateTime().ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")),
                    new XElement(T + "End", item.GetProperty("end").GetDateTime().ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")),
                    new XElement(T + "IsAllDayEvent", item.TryGetProperty("isAllDay", out var allDay) && allDay.GetBoolean() ? "true" : "false"),
                    item.TryGetProperty("location", out var location) ? new XElement(T + "Location", location.GetString()) : null))
                .ToList();

            // IncludesLastItemInRange is always true and a MaxEntriesReturned on the calendar view
            // is ignored, whereas EWS limits a calendar view to that many items.
            var envelope = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
                new XElement(Soap + "Body",
                    new XElement(M + "FindItemResponse",
                        new XElement(M + "ResponseMessages",
                            new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                                new XElement(M + "ResponseCode", "NoError"),
                                new XElement(M + "RootFolder", new XAttribute("TotalItemsInView", items.Count), new XAttribute("IncludesLastItemInRange", "true"),
                                    new XElement(T + "Items", items))))))));
            return (200, "text/xml; charset=utf-8", envelope.ToString(SaveOptions.DisableFormatting));
        }
    }
}
