// Stand-in for the Quantower host's trading entities (TradingPlatform.BusinessLayer): plain
// in-memory accounts, symbols, orders, positions and trades that Core keeps and changes.
// Property names are the ones the receiver reads directly or by reflection.
using System;

namespace TradingPlatform.BusinessLayer;

public enum Side
{
    Buy,
    Sell
}

public enum TimeInForce
{
    Day,
    GTC
}

public enum OrderStatus
{
    Opened,
    Filled,
    Cancelled,
    Rejected
}

public enum PositionImpactType
{
    Opening,
    Closing
}

public static class OrderType
{
    public const string Market = "Market";
    public const string Limit = "Limit";
    public const string Stop = "Stop";
}

public sealed class Account
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ConnectionId { get; set; } = "SimulatorConnection";

    // The broker's account figures, as the host (or a test) reports them; a figure the broker
    // does not report stays 0.
    public double Balance { get; set; }
    public double CashValue { get; set; }
    public double NetLiquidation { get; set; }
    public double BuyingPower { get; set; }
}

public sealed class Quote
{
    public double Bid { get; init; }
    public double Ask { get; init; }
}

public sealed class Last
{
    public double Price { get; init; }
}

public sealed class Symbol
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public double TickSize { get; set; } = 0.25;
    public double TickValue { get; set; }
    public double PointValue => TickSize > 0 ? TickValue / TickSize : 0;
    public double Bid { get; set; }
    public double Ask { get; set; }
    public double Last { get; set; }

    public event Action<Symbol, Quote> NewQuote;
    public event Action<Symbol, Last> NewLast;

    public double GetTickSize(double price) => TickSize;

    public double RoundPriceToTickSize(double price) => RoundPriceToTickSize(price, double.NaN);

    /// <summary>A NaN or non-positive tick size means the symbol's own tick size.</summary>
    public double RoundPriceToTickSize(double price, double tickSize)
    {
        double tick = double.IsNaN(tickSize) || tickSize <= 0 ? TickSize : tickSize;
        return tick > 0 ? Math.Round(Math.Round(price / tick) * tick, 10) : price;
    }

    /// <summary>Host side: a new quote (and last trade price) from the market.</summary>
    public void SetQuote(double bid, double ask, double last)
    {
        Bid = bid;
        Ask = ask;
        Last = last;
        NewQuote?.Invoke(this, new Quote { Bid = bid, Ask = ask });
        NewLast?.Invoke(this, new Last { Price = last });
    }

    /// <summary>The price a market order on this side fills at: the ask for a buy, the bid for a sell, else the last price.</summary>
    internal double MarketPrice(Side side)
    {
        double price = side == Side.Buy ? Ask : Bid;
        return price > 0 ? price : Last;
    }
}

public interface IOrder
{
    string Id { get; }
}

public sealed class Order : IOrder
{
    public string Id { get; internal set; } = string.Empty;
    public Account Account { get; internal set; }
    public Symbol Symbol { get; internal set; }
    public Side Side { get; internal set; }
    public string OrderTypeId { get; internal set; } = OrderType.Market;
    public double TotalQuantity { get; internal set; }
    public double Quantity => TotalQuantity;
    public double FilledQuantity { get; internal set; }
    public double Price { get; internal set; }
    public double TriggerPrice { get; internal set; }
    public double AveragePrice { get; internal set; }
    public OrderStatus Status { get; internal set; } = OrderStatus.Opened;
    public TimeInForce TimeInForce { get; internal set; }
    public string Comment { get; internal set; } = string.Empty;
    public string GroupId { get; internal set; } = string.Empty;
    /// <summary>The position an order was placed for (the receiver reads it as the order's parent); a fill does not set it.</summary>
    public string PositionId { get; internal set; }
    public DateTime CloseTime { get; internal set; }

    public event Action<IOrder> Updated;

    internal void RaiseUpdated() => Updated?.Invoke(this);
}

public sealed class Position
{
    public string Id { get; internal set; } = string.Empty;
    public Account Account { get; internal set; }
    public Symbol Symbol { get; internal set; }
    public Side Side { get; internal set; }
    public double Quantity { get; internal set; }
    public double OpenPrice { get; internal set; }
    public DateTime OpenTime { get; internal set; }

    public event Action<Position> Updated;

    internal void RaiseUpdated() => Updated?.Invoke(this);
}

public sealed class PnLItem
{
    public double Value { get; init; }
}

public sealed class Trade
{
    public string Id { get; init; } = string.Empty;
    public Account Account { get; init; }
    public Symbol Symbol { get; init; }
    public string OrderId { get; init; } = string.Empty;
    public string OrderTypeId { get; init; } = string.Empty;
    /// <summary>Null where the broker does not report the side of a fill.</summary>
    public Side? Side { get; init; }
    public double Quantity { get; init; }
    public double Price { get; init; }
    public PnLItem Fee { get; init; } = new PnLItem();
    public PnLItem GrossPnl { get; init; } = new PnLItem();
    public DateTime DateTime { get; init; }
    public PositionImpactType PositionImpactType { get; init; }
}
