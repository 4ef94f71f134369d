/*
 * Holds one expiration record, either a plain binary one or a range one, behind a shared view. The
 * constructor that is used fixes ExpirationType for the object's lifetime. Symbol and
 * PeriodSeconds read from whichever record is set, and the Update overloads replace the record
 * only when its kind matches that type.
 */
using System;

using TradePlatformAdapter.Adapters;
using TradePlatformAdapter.Objects;

namespace SelveRo.Launcher.Model
{
    class BinaryExpirationModel
    {
        /// <summary>
        /// Set only by the constructors and never changed afterwards, so it decides which Update
        /// overload has any effect.
        /// </summary>
        private BinaryExpirationType _expirationType;
        private BinaryExpirationInfo _binaryExpiration;
        private BinaryRangeExpirationInfo _rangeExpiration;

        public BinaryExpirationModel(BinaryExpirationInfo binaryExpiration)
        {
            _binaryExpiration = binaryExpiration;
            _expirationType = BinaryExpirationType.Binary;
        }

        public BinaryExpirationModel(BinaryRangeExpirationInfo rangeExpiration)
        {
            _rangeExpiration = rangeExpiration;
            _expirationType = BinaryExpirationType.Range;
        }

        public BinaryExpirationType ExpirationType { get { return _expirationType; } }
        public string Symbol 
        {
            get 
            {
                if (_binaryExpiration != null)
                    return _binaryExpiration.Symbol;
                if (_rangeExpiration != null)
                    return _rangeExpiration.Symbol;
                // Reached when the stored record is null, for example after an Update call passed
                // null.
                return string.Empty;
            }
        }

        public int PeriodSeconds
        {
            get
            {
                if (_binaryExpiration != null)
                    return _binaryExpiration.PeriodSeconds;
                if (_rangeExpiration != null)
                    return _rangeExpiration.PeriodSeconds;
                // Same fallback as Symbol: zero seconds when no record is held.
                return 0;
            }
        }

        public BinaryExpirationInfo BinaryExpiration { get { return _binaryExpiration; } }
        public BinaryRangeExpirationInfo RangeExpiration { get { return _rangeExpiration; } }

        public void Update(BinaryExpirationInfo binaryExpiration)
        {
            // On a range object this call does nothing: the record is kept and the mismatch is not
            // reported.
            if (ExpirationType == BinaryExpirationType.Binary)
                _binaryExpiration = binaryExpiration;
        }

        public void Update(BinaryRangeExpirationInfo rangeExpiration)
        {
            if (ExpirationType == BinaryExpirationType.Range)
                _rangeExpiration = rangeExpiration;
        }
    }
}
