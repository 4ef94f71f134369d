/*
 * Tracks a series of binary trades that share one fixed set of settings given at construction. It
 * also keeps a running count of opened positions, the summed profit of closed ones, the most
 * recent position, and a timestamped status text. Callers report events through AddPosition when a
 * position opens, ProcessPositionClosed when one closes, and UpdateStatus for status changes. Each
 * of these raises a change notification through the base class's OnPropertyChanged, so bound views
 * can refresh. The read-only properties expose the fields, and TypeText turns the position type
 * into a localized label.
 */
using System;
using TradePlatformAdapter.Objects;
namespace SelveRo.Launcher.Model
{
	public class BinaryTradeRollerModel : BinaryTradeModel
	{
		public BinaryTradeRollerModel(SymbolInfo symbolInfo, BinaryPositionType positionType, double volume, int periodSeconds, double minBalance, double maxBalance)
		{
			this._symbolInfo = symbolInfo;
			this._positionType = positionType;
			this._volume = volume;
			this._periodSeconds = periodSeconds;
			this._minBalance = minBalance;
			this._maxBalance = maxBalance;
			// MaxValue marks that no status has been set yet; UpdateStatus replaces it.
			this._statusChangeTime = DateTime.MaxValue;
			this._statusDescription = string.Empty;
			this._priceFormat = "F" + symbolInfo.Precision;
		}

		public override SymbolInfo SymbolInfo
		{
			get
			{
				return this._symbolInfo;
			}
		}

		public override BinaryPositionType PositionType
		{
			get
			{
				return this._positionType;
			}
		}

		/// <summary>
		/// Maps each known position type to its localized label; any other value falls back to the
		/// enum member's name from ToString.
		/// </summary>
		public override string TypeText
		{
			get
			{
				BinaryPositionType positionType = this.PositionType;
				if (positionType == BinaryPositionType.Up)
				{
					return SelveRo.Launcher.Localization.Strings.GEN_Up;
				}
				if (positionType == BinaryPositionType.Down)
				{
					return SelveRo.Launcher.Localization.Strings.GEN_Down;
				}
				if (positionType == BinaryPositionType.Big)
				{
					return SelveRo.Launcher.Localization.Strings.GEN_Big;
				}
				if (positionType == BinaryPositionType.Small)
				{
					return SelveRo.Launcher.Localization.Strings.GEN_Small;
				}
				if (positionType == BinaryPositionType.Even)
				{
					return SelveRo.Launcher.Localization.Strings.GEN_Even;
				}
				if (positionType == BinaryPositionType.Odd)
				{
					return SelveRo.Launcher.Localization.Strings.GEN_Odd;
				}
				if (positionType != BinaryPositionType.Range)
				{
					return this.PositionType.ToString();
				}
				return SelveRo.Launcher.Localization.Strings.GEN_Range;
			}
		}

		public override double Volume
		{
			get
			{
				return this._volume;
			}
		}

		public override string Symbol
		{
			get
			{
				return this._symbolInfo.Symbol;
			}
		}

		/// <summary>
		/// Never null, because the backing field is a plain double that starts at zero and changes
		/// only through ProcessPositionClosed.
		/// </summary>
		public override double? Profit
		{
			get
			{
				return this._totalProfit;
			}
		}

		public override int PeriodSeconds
		{
			get
			{
				return this._periodSeconds;
			}
		}

		public int PositionsCount
		{
			get
			{
				return this._positionsCount;
			}
		}

		public double MinBalance
		{
			get
			{
				return this._minBalance;
			}
		}

		public double MaxBalance
		{
			get
			{
				return this._maxBalance;
			}
		}

		public BinaryTradeModel LastOpenedPosition
		{
			get
			{
				return this._lastOpenedPosition;
			}
		}

		public DateTime StatusChangeTime
		{
			get
			{
				return this._statusChangeTime;
			}
		}

		public string StatusDescription
		{
			get
			{
				return this._statusDescription;
			}
		}

		/// <summary>
		/// Stores the time and the text together but notifies only StatusDescription, so bindings
		/// to StatusChangeTime refresh only alongside it.
		/// </summary>
		public void UpdateStatus(DateTime time, string description)
		{
			this._statusChangeTime = time;
			this._statusDescription = description;
			this.OnPropertyChanged("StatusDescription");
		}

		/// <summary>
		/// Counts an opened position and makes it the last one; only PositionsCount is announced,
		/// not LastOpenedPosition.
		/// </summary>
		public void AddPosition(BinaryTradeModel binaryTradeModel)
		{
			this._positionsCount++;
			this._lastOpenedPosition = binaryTradeModel;
			this.OnPropertyChanged("PositionsCount");
		}

		/// <summary>
		/// Adds the closed position's profit to the total, so a total of 5 and a loss of -2 give 3.
		/// Profit must have a value, since reading Value of an empty nullable throws
		/// InvalidOperationException. The closed position also becomes LastOpenedPosition.
		/// </summary>
		public void ProcessPositionClosed(BinaryTradeModel binaryTradeModel)
		{
			this._totalProfit += binaryTradeModel.Profit.Value;
			this._lastOpenedPosition = binaryTradeModel;
			this.OnPropertyChanged("Profit");
		}

		private SymbolInfo _symbolInfo;

		private BinaryPositionType _positionType;

		private double _volume;

		private int _periodSeconds;

		private double _minBalance;

		private double _maxBalance;

		private int _positionsCount;

		/// <summary>
		/// Sum of the profits of every closed position passed to ProcessPositionClosed.
		/// </summary>
		private double _totalProfit;

		private DateTime _statusChangeTime;

		private string _statusDescription;

		private string _priceFormat;

		private BinaryTradeModel _lastOpenedPosition;
	}
}
