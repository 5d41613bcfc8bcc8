// Stand-in for the 17lands card-data API (/api/card_data): a small HTTP server on 127.0.0.1 that
// computes each card's figures from the game and pick records it is started with, filtered by the
// request's expansion, event_type, user_group and colors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SeventeenLands
{
    // What a record is filtered by: its set, draft type, the player's group and the deck's colours.
    public abstract class Record
    {
        public string Expansion { get; set; }
        public string EventType { get; set; }
        public string UserGroup { get; set; }
        public string Colors { get; set; }
    }

    // A game played with a drafted deck: the deck's cards, those drawn, and the result.
    public class GameRecord : Record
    {
        public bool Won { get; set; }
        public List<string> Deck { get; set; } = new List<string>();
        public List<string> Drawn { get; set; } = new List<string>();
    }

    public class PickRecord : Record
    {
        public string CardName { get; set; }
        public int PickNumber { get; set; }
    }

    public class CardDataServer : IDisposable
    {
        private readonly List<GameRecord> _games;
        private readonly List<PickRecord> _picks;
        private readonly HttpListener _listener = new HttpListener();

        public CardDataServer(IEnumerable<GameRecord> games, IEnumerable<PickRecord> picks)
        {
            _games = games.ToList();
            _picks = picks.ToList();
            var port = FreePort();
            BaseUri = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUri);
            _listener.Start();
            Task.Run(Serve);
        }

        public string BaseUri { get; }
        // The format that the mod takes for its requests.
        public string ApiUri => BaseUri + "api/card_data?expansion={0}&event_type={1}&time_period={2}";
        // The query of every request received, oldest first.
        public List<string> Requests { get; } = new List<string>();

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var query = context.Request.QueryString;
                lock (Requests)
                {
                    Requests.Add(context.Request.Url.Query.TrimStart('?'));
                }
                var body = context.Request.Url.AbsolutePath == "/api/card_data"
                    ? JsonSerializer.Serialize(CardData(query["expansion"], query["event_type"], query["user_group"], query["colors"]))
                    : null;
                context.Response.StatusCode = body == null ? 404 : 200;
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        private List<Dictionary<string, object>> CardData(string expansion, string eventType, string userGroup, string colors)
        {
            bool Matches(Record record) => record.Expansion == expansion && record.EventType == eventType
                && (userGroup == null || record.UserGroup == userGroup) && (colors == null || record.Colors == colors);
            var games = _games.Where(Matches).ToList();
            var picks = _picks.Where(Matches).ToList();
            var names = games.SelectMany(g => g.Deck).Concat(picks.Select(p => p.CardName)).Distinct();
            return names.Select(name =>
            {
                var withCard = games.Where(g => g.Deck.Contains(name)).ToList();
                var drawn = WinRate(withCard.Where(g => g.Drawn.Contains(name)));
                var notDrawn = WinRate(withCard.Where(g => !g.Drawn.Contains(name)));
                var cardPicks = picks.Where(p => p.CardName == name).ToList();
                // Each card here has only these five fields, while the 17lands card data also
                // carries others, such as the card's colour, rarity and opening-hand win rate.
                return new Dictionary<string, object>
                {
                    ["name"] = name,
                    ["game_count"] = withCard.Count,
                    ["ever_drawn_win_rate"] = drawn,
                    ["drawn_improvement_win_rate"] = drawn - notDrawn,
                    ["avg_pick"] = cardPicks.Count == 0 ? null : cardPicks.Average(p => p.PickNumber)
                };
            }).ToList();
        }

        private static double? WinRate(IEnumerable<GameRecord> games)
        {
            var list = games.ToList();
            return list.Count == 0 ? null : (double)list.Count(g => g.Won) / list.Count;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
