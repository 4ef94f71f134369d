/*
 * Keeps the settings and the latest bid and ask of each symbol, and uses them to value a
 * position's floating profit in the account currency, which is fixed at USD. InitializeSymbols
 * must run first: Tick ignores symbols it did not register, and Calculate returns zero for unknown
 * symbols or non-forex modes.
 */
using System;
using System.Collections.Generic;
using TradePlatformAdapter.Objects;
using SelveRo.Launcher.Model;

namespace SelveRo.Launcher
{
	internal class ProfitCalculator
	{
		private Dictionary<string, SymbolInfo> _symbols = new Dictionary<string, SymbolInfo>();

		private Dictionary<string, TickInfo> _prices = new Dictionary<string, TickInfo>();

		private string _accountCurrency = "USD";

		public void InitializeSymbols(SymbolInfo[] symbols)
		{
			// Both maps are rebuilt together, so each registered symbol has exactly one TickInfo;
			// Dictionary.Add throws ArgumentException on a duplicate symbol.
			this._symbols.Clear();
			this._prices.Clear();
			foreach (SymbolInfo symbolInfo in symbols)
			{
				this._symbols.Add(symbolInfo.Symbol, symbolInfo);
				this._prices.Add(symbolInfo.Symbol, new TickInfo
				{
					Symbol = symbolInfo.Symbol
				});
			}
		}

		public void Tick(string symbol, double bid, double ask, DateTime time)
		{
			if (this._prices.ContainsKey(symbol))
			{
				// Updates the stored TickInfo in place, so objects already returned by GetLastTick
				// see the new prices.
				TickInfo tickInfo = this._prices[symbol];
				tickInfo.Time = time;
				tickInfo.Bid = bid;
				tickInfo.Ask = ask;
			}
		}

		public TickInfo GetLastTick(string symbol)
		{
			if (this._prices.ContainsKey(symbol))
			{
				return this._prices[symbol];
			}
			return null;
		}

		public double Calculate(MatPositionModel matPosition)
		{
			double result = 0.0;
			if (this._symbols.ContainsKey(matPosition.Symbol))
			{
				SymbolInfo symbolInfo = this._symbols[matPosition.Symbol];
				if (symbolInfo.ProfitCalculationMode == ProfitCalculationMode.Forex)
				{
					// Price difference times contract size times volume, in the quote currency:
					// EURGBP bought at 0.85 and now at 0.86, with contract size 100000 and volume
					// 1, gives 1000; a sell flips the sign.
					result = (matPosition.CurrentPrice - matPosition.OpenPrice) * symbolInfo.ContractSize * matPosition.Volume;
					if (matPosition.Command == TradeCommand.Sell)
					{
						result = -result;
					}
					// Only the first six characters form the pair, so a suffixed name such as
					// EURUSDm is read as EURUSD.
					string currencyPair = (matPosition.Symbol.Length > 6) ? matPosition.Symbol.Substring(0, 6) : matPosition.Symbol;
					if (!currencyPair.EndsWith(this._accountCurrency))
					{
						string secondCurrency = currencyPair.Substring(currencyPair.Length - 3, 3);
						double convertion = 0.0;
						// Uses the quote-to-USD bid if that symbol is known, so GBPUSD at 1.25
						// turns 1000 into 1250. Otherwise it uses the inverse of the USD-to-quote
						// bid, so USDGBP at 0.8 also gives 1.25. If neither symbol exists or the
						// bid is still zero, the factor stays zero and the result becomes zero.
						if (this._prices.ContainsKey(secondCurrency + this._accountCurrency))
						{
							convertion = this._prices[secondCurrency + this._accountCurrency].Bid;
						}
						else if (this._prices.ContainsKey(this._accountCurrency + secondCurrency))
						{
							convertion = this._prices[this._accountCurrency + secondCurrency].Bid;
							if (convertion != 0.0)
							{
								convertion = 1.0 / convertion;
							}
						}
						result *= convertion;
					}
				}
			}
			return result;
		}
	}
}
