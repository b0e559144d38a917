// The example host: it does Quantower's part for the real receiver on the stand-in platform.
// It loads the accounts and symbols of host.json (or of the file named as the first argument),
// creates the receiver, calls OnCreated and OnRun, then takes one host action per line on
// standard input and prints what the platform does. Type "help" for the actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using QuantowerTradeBridge.Quantower;
using TradingPlatform.BusinessLayer;

// The first argument, when present, replaces host.json in the program's own folder; a relative
// path given there is resolved by the file API against the working directory.
var hostFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "host.json");
// Property names match in any case, so "accounts" fills Accounts. A missing file or malformed JSON
// throws here, outside the loop's error handling, and ends the program before the receiver exists.
var setup = JsonSerializer.Deserialize<HostSetup>(File.ReadAllText(hostFile), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
var core = Core.Instance;
// The accounts and symbols go into the platform before the receiver is created, so the account and
// symbol lookups it makes from its start onward can find them.
foreach (var account in setup.Accounts) core.AddAccount(account);
foreach (var symbol in setup.Symbols) core.AddSymbol(symbol);

// Each order gets its own Updated handler the moment it is added, so every later change prints
// ORDER_UPDATED. These handlers are attached before the receiver starts, so orders it places
// during startup are printed too.
core.OrderAdded += order =>
{
    order.Updated += o => Print("ORDER_UPDATED " + Describe(o));
    Print("ORDER_ADDED " + Describe(order));
};
core.OrderRemoved += order => Print("ORDER_REMOVED " + Describe(order));
// Positions follow the same pattern as orders: a handler for each position's later updates,
// attached when the position is added.
core.PositionAdded += position =>
{
    position.Updated += p => Print("POSITION_UPDATED " + Describe(p));
    Print("POSITION_ADDED " + Describe(position));
};
core.PositionRemoved += position => Print("POSITION_REMOVED " + Describe(position));

var receiver = new QuantowerTradeBridgeReceiver();
receiver.Create();
receiver.Run();
// Records whether the receiver was last run or stopped, so the shutdown at the end stops it only
// if it is still running.
var running = true;
Print("host ready: " + setup.Accounts.Count + " account(s), " + setup.Symbols.Count + " symbol(s); type help");

string line;
while ((line = Console.ReadLine()) != null)
{
    // Arguments are separated by spaces, and runs of spaces are harmless. A tab is not a
    // separator.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with # are skipped, so a script piped into standard input can
    // carry its own comments.
    if (words.Length == 0 || words[0].StartsWith("#")) continue;
    try
    {
        // Action names ignore case. Account, symbol and order lookups ignore case as well.
        switch (words[0].ToLowerInvariant())
        {
            case "place":
                // place <account> <symbol> <buy|sell> <qty> [market | limit <price> | stop <price>] [comment]
                var type = words.Length > 5 ? words[5].ToLowerInvariant() : "market";
                // The sixth word is always read as the order type. "place A1 ES buy 1 scalp"
                // therefore takes "scalp" as the type, so a comment on a market order needs the
                // word market first. Example: "place A1 ES buy 2 limit 4500.25 first entry" gives
                // type limit, price 4500.25, commentAt 7, comment "first entry" and TriggerPrice
                // 0.
                var price = type == "market" ? 0 : Number(words[6]);
                var commentAt = type == "market" ? 6 : 7;
                Print("PLACE " + Result(core.PlaceOrder(new PlaceOrderRequestParameters
                {
                    Account = FindAccount(words[1]),
                    Symbol = FindSymbol(words[2]),
                    Side = words[3].Equals("buy", StringComparison.OrdinalIgnoreCase) ? Side.Buy : Side.Sell,
                    Quantity = Number(words[4]),
                    OrderTypeId = type == "limit" ? OrderType.Limit : type == "stop" ? OrderType.Stop : OrderType.Market,
                    Price = type == "limit" ? price : 0,
                    TriggerPrice = type == "stop" ? price : 0,
                    TimeInForce = TimeInForce.Day,
                    Comment = words.Length > commentAt ? string.Join(" ", words.Skip(commentAt)) : string.Empty
                })));
                break;
            case "modify":
                // modify <orderId> <qty> [price]: the price is the limit or the trigger, as the order uses.
                var modified = FindOrder(words[1]);
                // With no price given, NaN goes to both the limit and the trigger. That is the
                // same value the receiver's ModifyFollowerOrder passes when it keeps a price as
                // is.
                var newPrice = words.Length > 3 ? Number(words[3]) : double.NaN;
                Print("MODIFY " + Result(core.ModifyOrder(modified, Number(words[2]), newPrice, newPrice)));
                break;
            case "fill":
                // An omitted fill price is passed as NaN, as in modify.
                Print("FILL " + Result(core.FillOrder(FindOrder(words[1]), words.Length > 2 ? Number(words[2]) : double.NaN)));
                break;
            case "cancel":
                Print("CANCEL " + Result(core.CancelOrder(FindOrder(words[1]))));
                break;
            case "quote":
                // quote <symbol> <bid> <ask> [last]
                var quoted = FindSymbol(words[1]);
                // Last defaults to the bid: "quote ES 4500 4500.25" prints last=4500.
                quoted.SetQuote(Number(words[2]), Number(words[3]), words.Length > 4 ? Number(words[4]) : Number(words[2]));
                Print("QUOTE " + quoted.Name + " bid=" + quoted.Bid + " ask=" + quoted.Ask + " last=" + quoted.Last);
                break;
            case "account":
                // account <account> <balance|cash|netliq|buyingpower> <value>: the broker's figures for the account.
                var account = FindAccount(words[1]);
                // The value is parsed before the figure name is checked, so a bad number is
                // reported even when the name is wrong.
                var figure = Number(words[3]);
                switch (words[2].ToLowerInvariant())
                {
                    case "balance": account.Balance = figure; break;
                    case "cash": account.CashValue = figure; break;
                    case "netliq": account.NetLiquidation = figure; break;
                    case "buyingpower": account.BuyingPower = figure; break;
                    // An unknown figure name reaches here after the value has parsed, so no figure
                    // changes and the loop prints an ERROR line.
                    default: throw new InvalidOperationException("no account figure " + words[2]);
                }
                Print("ACCOUNT " + account.Name + " balance=" + account.Balance + " cash=" + account.CashValue + " netliq=" + account.NetLiquidation + " buyingpower=" + account.BuyingPower);
                break;
            case "orders":
                // Each order is listed first, then the total. The count enumerates the platform's
                // list a second time.
                foreach (var order in core.Orders) Print("  " + Describe(order));
                Print("ORDERS " + core.Orders.Count());
                break;
            case "positions":
                foreach (var position in core.Positions) Print("  " + Describe(position));
                Print("POSITIONS " + core.Positions.Count());
                break;
            // The receiver is called directly, as the platform would. Calls are not guarded by the
            // current state.
            case "run":
                receiver.Run();
                running = true;
                break;
            case "stop":
                receiver.Stop();
                running = false;
                break;
            case "quit":
            case "exit":
                // Leaves both the switch and the loop. The end of standard input reaches the same
                // label.
                goto end;
            case "help":
                Print("place <account> <symbol> <buy|sell> <qty> [market | limit <price> | stop <price>] [comment]");
                Print("modify <orderId> <qty> [price] | fill <orderId> [price] | cancel <orderId>");
                Print("quote <symbol> <bid> <ask> [last] | account <account> <balance|cash|netliq|buyingpower> <value>");
                Print("orders | positions | stop | run | quit");
                break;
            default:
                Print("unknown action: " + words[0] + " (type help)");
                break;
        }
    }
    catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is InvalidOperationException)
    {
        // Only three exception types are caught: missing words (IndexOutOfRangeException), bad
        // numbers (FormatException) and failed lookups or figure names
        // (InvalidOperationException). Any other exception ends the program.
        Print("ERROR " + ex.Message + " (type help)");
    }
}

// Reached on quit, exit or end of input; the receiver is stopped once if it was left running.
end:
if (running) receiver.Stop();
Print("host stopped");

// Lines are stamped with local time to the millisecond.
static void Print(string text) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text);

// Invariant culture makes a dot the decimal separator whatever the system's regional settings.
static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

// The order id and message are appended only when non-empty, so a result without them prints the
// status alone.
static string Result(TradingOperationResult result) =>
    result.Status + (string.IsNullOrEmpty(result.OrderId) ? string.Empty : " order=" + result.OrderId) + (string.IsNullOrEmpty(result.Message) ? string.Empty : " " + result.Message);

// Accounts match by Id or Name, symbols by Name or Id, ignoring case; the first match in the
// platform's list wins. A miss throws, which the loop reports.
static Account FindAccount(string name) =>
    Core.Instance.Accounts.FirstOrDefault(a => a.Id.Equals(name, StringComparison.OrdinalIgnoreCase) || a.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
    ?? throw new InvalidOperationException("no account " + name);

static Symbol FindSymbol(string name) =>
    Core.Instance.Symbols.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || s.Id.Equals(name, StringComparison.OrdinalIgnoreCase))
    ?? throw new InvalidOperationException("no symbol " + name);

// Orders are found by Id only, among the platform's current order list.
static Order FindOrder(string id) =>
    Core.Instance.Orders.FirstOrDefault(o => o.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
    ?? throw new InvalidOperationException("no working order " + id);

// Prices and the average are shown only when positive, and the comment only when non-empty. A null
// item gives an empty string.
static string Describe(object item) => item switch
{
    Order o => o.Id + " " + o.Account.Name + " " + o.Side + " " + o.TotalQuantity + " " + o.Symbol.Name + " " + o.OrderTypeId
        + (o.Price > 0 ? " limit=" + o.Price : string.Empty) + (o.TriggerPrice > 0 ? " trigger=" + o.TriggerPrice : string.Empty)
        + " status=" + o.Status + (o.AveragePrice > 0 ? " avg=" + o.AveragePrice : string.Empty) + (string.IsNullOrEmpty(o.Comment) ? string.Empty : " comment=" + o.Comment),
    Position p => p.Id + " " + p.Account.Name + " " + p.Side + " " + p.Quantity + " " + p.Symbol.Name + " open=" + p.OpenPrice,
    _ => item?.ToString() ?? string.Empty
};

/// <summary>
/// The shape of the setup file. The lists start empty, so a file lacking accounts or symbols still
/// loads with none of them.
/// </summary>
internal sealed class HostSetup
{
    public List<Account> Accounts { get; set; } = new List<Account>();
    public List<Symbol> Symbols { get; set; } = new List<Symbol>();
}
