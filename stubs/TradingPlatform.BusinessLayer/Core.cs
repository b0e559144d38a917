// Stand-in for the Quantower host's trading core (TradingPlatform.BusinessLayer.Core).
// A plain in-memory platform: it holds accounts, symbols, orders, positions and trades in lists
// and raises the events the receiver subscribes to as they change. A market order fills at once
// at the symbol's price; a limit or stop order works until the host fills or cancels it. A fill
// moves the account's netted position on the symbol (open, add, reduce, close, reverse) and adds a
// Trade. Orders placed together as an OCO group cancel each other on a fill. Events are raised
// after the lists are updated and outside the lock, so a handler may call back into the platform.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TradingPlatform.BusinessLayer;

public enum TradingOperationResultStatus
{
    Success,
    Failure
}

public sealed class TradingOperationResult
{
    public TradingOperationResultStatus Status { get; init; }
    public string Message { get; init; } = string.Empty;
    public string OrderId { get; init; } = string.Empty;

    internal static TradingOperationResult Ok(string orderId) => new TradingOperationResult { Status = TradingOperationResultStatus.Success, OrderId = orderId ?? string.Empty };
    internal static TradingOperationResult Fail(string message) => new TradingOperationResult { Status = TradingOperationResultStatus.Failure, Message = message };
}

public sealed class PlaceOrderRequestParameters
{
    public Account Account { get; set; }
    public Symbol Symbol { get; set; }
    public Side Side { get; set; }
    public double Quantity { get; set; }
    public string OrderTypeId { get; set; }
    public double Price { get; set; }
    public double TriggerPrice { get; set; }
    public TimeInForce TimeInForce { get; set; }
    public int Slippage { get; set; }
    public string Comment { get; set; }
    public string GroupId { get; set; }
}

/// <summary>How the orders of one PlaceOrders call are linked.</summary>
public enum GroupOrderType
{
    /// <summary>One cancels the other: a fill of one order cancels the others still working.</summary>
    OCO
}

public sealed class TradesHistoryRequestParameters
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public string[] SymbolIds { get; set; }
}

public sealed class Core
{
    private readonly object sync = new object();
    private readonly List<Account> accounts = new List<Account>();
    private readonly List<Symbol> symbols = new List<Symbol>();
    private readonly List<Order> orders = new List<Order>();
    private readonly List<Position> positions = new List<Position>();
    private readonly List<Trade> trades = new List<Trade>();
    private readonly List<string> popups = new List<string>();
    private readonly List<string[]> ocoGroups = new List<string[]>();
    private long nextId;

    public static Core Instance { get; private set; } = new Core();

    /// <summary>Host side: replaces the platform with an empty one.</summary>
    public static void Reset() => Instance = new Core();

    public event Action<Order> OrderAdded;
    public event Action<Order> OrderRemoved;
    public event Action<Position> PositionAdded;
    public event Action<Position> PositionRemoved;

    public IEnumerable<Account> Accounts { get { lock (sync) return accounts.ToArray(); } }
    public IEnumerable<Symbol> Symbols { get { lock (sync) return symbols.ToArray(); } }
    public IEnumerable<Order> Orders { get { lock (sync) return orders.ToArray(); } }
    public IEnumerable<Position> Positions { get { lock (sync) return positions.ToArray(); } }

    /// <summary>The native popups shown through Alert, oldest first.</summary>
    public IReadOnlyList<string> Popups { get { lock (sync) return popups.ToArray(); } }

    public Account AddAccount(Account account)
    {
        lock (sync) accounts.Add(account);
        return account;
    }

    public Symbol AddSymbol(Symbol symbol)
    {
        lock (sync) symbols.Add(symbol);
        return symbol;
    }

    public void Alert(string message, string title, string details, object data)
    {
        lock (sync) popups.Add(message);
        Console.WriteLine("POPUP " + message);
    }

    public TradingOperationResult PlaceOrder(PlaceOrderRequestParameters request)
    {
        var events = new List<Action>();
        TradingOperationResult result;
        lock (sync)
        {
            result = PlaceOrderLocked(request, events);
        }
        Raise(events);
        // A market order is announced as working first and fills right after.
        if (result.Status == TradingOperationResultStatus.Success && request.OrderTypeId.Equals(OrderType.Market, StringComparison.OrdinalIgnoreCase))
        {
            events.Clear();
            lock (sync)
            {
                Order order = FindWorking(result.OrderId);
                if (order != null)
                {
                    Fill(order, order.Symbol.MarketPrice(order.Side), events);
                }
            }
            Raise(events);
        }
        return result;
    }

    /// <summary>
    /// Places the orders as one linked group, one result per request. A market order would fill at
    /// once and cannot wait in a group, so it is refused.
    /// </summary>
    public TradingOperationResult[] PlaceOrders(ICollection<PlaceOrderRequestParameters> requests, GroupOrderType groupType)
    {
        var events = new List<Action>();
        TradingOperationResult[] results;
        lock (sync)
        {
            results = requests.Select(r => string.Equals(r?.OrderTypeId, OrderType.Market, StringComparison.OrdinalIgnoreCase)
                ? TradingOperationResult.Fail("Market orders cannot be placed in an order group")
                : PlaceOrderLocked(r, events)).ToArray();
            ocoGroups.Add(results.Where(r => r.Status == TradingOperationResultStatus.Success).Select(r => r.OrderId).ToArray());
        }
        Raise(events);
        return results;
    }

    public TradingOperationResult CancelOrder(Order order)
    {
        var events = new List<Action>();
        lock (sync)
        {
            Order working = FindWorking(order?.Id);
            if (working == null)
            {
                return TradingOperationResult.Fail("Order not found: " + order?.Id);
            }
            Close(working, OrderStatus.Cancelled, events);
        }
        Raise(events);
        return TradingOperationResult.Ok(order.Id);
    }

    /// <summary>
    /// Changes a working order's quantity, limit price or trigger price; NaN leaves a value as it
    /// is. A price the order type does not use is ignored.
    /// </summary>
    public TradingOperationResult ModifyOrder(Order order, double quantity = double.NaN, double price = double.NaN, double triggerPrice = double.NaN)
    {
        Order working;
        lock (sync)
        {
            working = FindWorking(order?.Id);
            if (working == null)
            {
                return TradingOperationResult.Fail("Order not found: " + order?.Id);
            }
            if ((!double.IsNaN(quantity) && !(quantity > 0)) ||
                (working.OrderTypeId == OrderType.Limit && !double.IsNaN(price) && !(price > 0)) ||
                (working.OrderTypeId == OrderType.Stop && !double.IsNaN(triggerPrice) && !(triggerPrice > 0)))
            {
                return TradingOperationResult.Fail("Invalid modify values for order " + working.Id);
            }
            if (!double.IsNaN(quantity)) working.TotalQuantity = quantity;
            if (working.OrderTypeId == OrderType.Limit && !double.IsNaN(price)) working.Price = price;
            if (working.OrderTypeId == OrderType.Stop && !double.IsNaN(triggerPrice)) working.TriggerPrice = triggerPrice;
        }
        working.RaiseUpdated();
        return TradingOperationResult.Ok(working.Id);
    }

    /// <summary>Closes the position with an opposite market order that fills at once.</summary>
    public TradingOperationResult ClosePosition(Position position)
    {
        Position held;
        lock (sync)
        {
            held = positions.FirstOrDefault(p => p.Id == position?.Id);
        }
        if (held == null)
        {
            return TradingOperationResult.Fail("Position not found: " + position?.Id);
        }
        return PlaceOrder(new PlaceOrderRequestParameters
        {
            Account = held.Account,
            Symbol = held.Symbol,
            Side = held.Side == Side.Buy ? Side.Sell : Side.Buy,
            Quantity = held.Quantity,
            OrderTypeId = OrderType.Market,
            Comment = "Close position " + held.Id
        });
    }

    /// <summary>
    /// Host side (the broker): fills a working order, at the given price or else at its limit, its
    /// trigger or the market price.
    /// </summary>
    public TradingOperationResult FillOrder(Order order, double price = double.NaN)
    {
        var events = new List<Action>();
        lock (sync)
        {
            Order working = FindWorking(order?.Id);
            if (working == null)
            {
                return TradingOperationResult.Fail("Order not found: " + order?.Id);
            }
            if (double.IsNaN(price) || price <= 0)
            {
                price = working.Price > 0 ? working.Price : working.TriggerPrice > 0 ? working.TriggerPrice : working.Symbol.MarketPrice(working.Side);
            }
            if (price <= 0)
            {
                return TradingOperationResult.Fail("No price to fill order " + working.Id);
            }
            Fill(working, price, events);
        }
        Raise(events);
        return TradingOperationResult.Ok(order.Id);
    }

    public IList<Trade> GetTrades(TradesHistoryRequestParameters parameters, string connectionId)
    {
        lock (sync)
        {
            return trades.Where(t =>
                    (parameters.From == default || t.DateTime >= parameters.From) &&
                    (parameters.To == default || t.DateTime <= parameters.To) &&
                    (parameters.SymbolIds == null || parameters.SymbolIds.Length == 0 || parameters.SymbolIds.Contains(t.Symbol.Id)) &&
                    (string.IsNullOrEmpty(connectionId) || t.Account.ConnectionId == connectionId))
                .ToList();
        }
    }

    private TradingOperationResult PlaceOrderLocked(PlaceOrderRequestParameters request, List<Action> events)
    {
        if (request == null)
        {
            return TradingOperationResult.Fail("No request");
        }
        if (request.Account == null || !accounts.Any(a => a.Id == request.Account.Id))
        {
            return TradingOperationResult.Fail("Account not found");
        }
        if (request.Symbol == null || !symbols.Any(s => s.Id == request.Symbol.Id))
        {
            return TradingOperationResult.Fail("Symbol not found");
        }
        if (!(request.Quantity > 0))
        {
            return TradingOperationResult.Fail("Invalid quantity " + request.Quantity);
        }

        string type = new[] { OrderType.Market, OrderType.Limit, OrderType.Stop }
            .FirstOrDefault(t => string.Equals(t, request.OrderTypeId, StringComparison.OrdinalIgnoreCase));
        if (type == null)
        {
            return TradingOperationResult.Fail("Unsupported order type " + request.OrderTypeId);
        }
        if (type == OrderType.Limit && !(request.Price > 0))
        {
            return TradingOperationResult.Fail("Invalid limit price " + request.Price);
        }
        if (type == OrderType.Stop && !(request.TriggerPrice > 0))
        {
            return TradingOperationResult.Fail("Invalid trigger price " + request.TriggerPrice);
        }
        double marketPrice = request.Symbol.MarketPrice(request.Side);
        if (type == OrderType.Market && !(marketPrice > 0))
        {
            return TradingOperationResult.Fail("No market price for " + request.Symbol.Name);
        }

        var order = new Order
        {
            Id = "O" + (++nextId),
            Account = request.Account,
            Symbol = request.Symbol,
            Side = request.Side,
            OrderTypeId = type,
            TotalQuantity = request.Quantity,
            Price = type == OrderType.Limit ? request.Price : 0,
            TriggerPrice = type == OrderType.Stop ? request.TriggerPrice : 0,
            TimeInForce = request.TimeInForce,
            Comment = request.Comment ?? string.Empty,
            GroupId = request.GroupId ?? string.Empty
        };
        orders.Add(order);
        events.Add(() => OrderAdded?.Invoke(order));
        return TradingOperationResult.Ok(order.Id);
    }

    private Order FindWorking(string orderId) =>
        orders.FirstOrDefault(o => o.Id == orderId && o.Status == OrderStatus.Opened);

    /// <summary>The order's final update goes out first; it leaves the order list after the fill's position changes.</summary>
    private void Close(Order order, OrderStatus status, List<Action> events, Action between = null)
    {
        order.Status = status;
        order.CloseTime = DateTime.UtcNow;
        events.Add(order.RaiseUpdated);
        between?.Invoke();
        orders.Remove(order);
        events.Add(() => OrderRemoved?.Invoke(order));
    }

    private void Fill(Order order, double price, List<Action> events)
    {
        order.AveragePrice = price;
        order.FilledQuantity = order.TotalQuantity;
        Close(order, OrderStatus.Filled, events, () => MovePosition(order, price, events));
        // A filled member of an OCO group cancels the rest of its group.
        string[] group = ocoGroups.FirstOrDefault(g => g.Contains(order.Id));
        if (group != null)
        {
            ocoGroups.Remove(group);
            foreach (string id in group)
            {
                Order other = FindWorking(id);
                if (other != null)
                {
                    Close(other, OrderStatus.Cancelled, events);
                }
            }
        }
    }

    private void MovePosition(Order order, double price, List<Action> events)
    {
        double fillSigned = order.Side == Side.Buy ? order.TotalQuantity : -order.TotalQuantity;
        Position position = positions.FirstOrDefault(p => p.Account.Id == order.Account.Id && p.Symbol.Id == order.Symbol.Id);
        double heldSigned = position == null ? 0 : (position.Side == Side.Buy ? position.Quantity : -position.Quantity);
        double after = heldSigned + fillSigned;

        if (position != null && Math.Sign(heldSigned) != Math.Sign(fillSigned))
        {
            // The fill reduces, closes or reverses the position: the closed part realizes P&L.
            double closedQty = Math.Min(Math.Abs(heldSigned), Math.Abs(fillSigned));
            double pnl = (price - position.OpenPrice) * Math.Sign(heldSigned) * closedQty * order.Symbol.PointValue;
            AddTrade(order, closedQty, price, pnl, PositionImpactType.Closing);
            if (Math.Abs(after) > 1e-9 && Math.Sign(after) == Math.Sign(heldSigned))
            {
                position.Quantity = Math.Abs(after);
                events.Add(position.RaiseUpdated);
            }
            else
            {
                // A flat position raises its update before it is removed, as on the real platform.
                position.Quantity = 0;
                Position closed = position;
                events.Add(closed.RaiseUpdated);
                positions.Remove(closed);
                events.Add(() => PositionRemoved?.Invoke(closed));
                position = null;
            }
        }
        else if (position != null)
        {
            // Adding to the position moves its average price.
            position.OpenPrice = (position.OpenPrice * position.Quantity + price * order.TotalQuantity) / (position.Quantity + order.TotalQuantity);
            position.Quantity += order.TotalQuantity;
            AddTrade(order, order.TotalQuantity, price, 0, PositionImpactType.Opening);
            events.Add(position.RaiseUpdated);
        }

        if (position == null && Math.Abs(after) > 1e-9 && (heldSigned == 0 || Math.Sign(after) != Math.Sign(heldSigned)))
        {
            var opened = new Position
            {
                Id = "P" + (++nextId),
                Account = order.Account,
                Symbol = order.Symbol,
                Side = after > 0 ? Side.Buy : Side.Sell,
                Quantity = Math.Abs(after),
                OpenPrice = price,
                OpenTime = DateTime.UtcNow
            };
            positions.Add(opened);
            AddTrade(order, Math.Abs(after), price, 0, PositionImpactType.Opening);
            events.Add(() => PositionAdded?.Invoke(opened));
        }
    }

    private void AddTrade(Order order, double quantity, double price, double pnl, PositionImpactType impact)
    {
        trades.Add(new Trade
        {
            Id = "T" + (++nextId),
            Account = order.Account,
            Symbol = order.Symbol,
            OrderId = order.Id,
            OrderTypeId = order.OrderTypeId,
            Side = order.Side,
            Quantity = quantity,
            Price = price,
            GrossPnl = new PnLItem { Value = pnl },
            DateTime = DateTime.UtcNow,
            PositionImpactType = impact
        });
    }

    private static void Raise(List<Action> events)
    {
        foreach (Action raise in events)
        {
            raise();
        }
    }
}
