/*
 * Times a sequence of named actions. Each Measure call fills the next slot, and Reset returns to
 * slot 0. Slots are identified by call order, not by identifier, so each pass should measure the
 * same steps in the same order, with at most capacity calls between Resets. Each slot keeps a ring
 * of its last avgCapacity timings for a rolling average. ToString prints the latest and average
 * times with rich-text colour tags.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace Fennelia.Cartography.Internal.Utilities
{
    public class Measurements
    {
        private readonly string _name;
        private readonly byte _avgCapacity;
        private string[] _identifiers;
        private double[] _milliseconds;
        private double[,] _avgMilliseconds;
        /// <summary>
        /// Column 0 is the next write index in the slot's ring, and column 1 is the number of valid
        /// samples, capped at avgCapacity.
        /// </summary>
        private uint[,] _avgCount;
        private double[] _calculatedAvg;
        private double _totalMilliseconds;
        private byte _current;
        private Stopwatch _stopwatch;
        private StringBuilder _stringBuilder;

        public Measurements(string name, byte capacity = 8, byte avgCapacity = 8)
        {
            _name = name;
            _avgCapacity = avgCapacity;
            _identifiers = new string[capacity];
            _milliseconds = new double[capacity];
            _avgMilliseconds = new double[capacity, avgCapacity];
            _avgCount = new uint[capacity, 2];
            _calculatedAvg = new double[capacity];
            _current = 0;
            _stopwatch = new Stopwatch();
            _stringBuilder = new StringBuilder(string.Empty, 1024);
        }

        /// <summary>
        /// Only the slot index and the running total are reset; the averaging history persists
        /// across passes.
        /// </summary>
        public void Reset()
        {
            _current = 0;
            _totalMilliseconds = 0;
        }

        public void Measure(string identifier, Action action)
        {
            _identifiers[_current] = identifier;
            _stopwatch.Restart();
            action.Invoke();
            _stopwatch.Stop();
            double milliseconds = _stopwatch.Elapsed.TotalMilliseconds;
            _milliseconds[_current] = milliseconds;
            _totalMilliseconds += milliseconds;

            uint count = _avgCount[_current, 0];
            uint validRead = _avgCount[_current, 1];
            _avgMilliseconds[_current, count] = milliseconds;
            count++;
            validRead++;

            // With avgCapacity 8, the 8th sample writes index 7 and wraps the index to 0, so the
            // 9th overwrites index 0 while the valid count stays 8.
            if (count >= _avgCapacity)
            {
                count = 0;
            }
            if (validRead > _avgCapacity)
            {
                validRead = _avgCapacity;
            }

            _avgCount[_current, 0] = count;
            _avgCount[_current, 1] = validRead;
            _current++;
        }

        /// <summary>
        /// Averages are recomputed on every call; the total average is the sum of the slot
        /// averages.
        /// </summary>
        public override string ToString()
        {
            double totalAvg = CalculateAverages();

            _stringBuilder.Clear();
            _stringBuilder.AppendLine($"======== {_name} - total: <color=orange>{FormatNumber(_totalMilliseconds)}ms</color> (avg. <color=yellow>{FormatNumber(totalAvg)}ms</color>) ========");
            for (int i = 0; i < _current; i++)
            {
                _stringBuilder.AppendLine($"{_identifiers[i]} <color=orange>{FormatNumber(_milliseconds[i])}ms</color> (avg. <color=yellow>{FormatNumber(_calculatedAvg[i])}ms</color>)");
            }
            return _stringBuilder.ToString();
        }

        private double CalculateAverages()
        {
            double totalAvg = 0;
            for (int i = 0; i < _current; i++)
            {
                double avg = 0;
                for (uint x = 0; x < _avgCount[i, 1]; x++)
                {
                    avg += _avgMilliseconds[i, x];
                }
                avg /= _avgCount[i, 1];
                _calculatedAvg[i] = avg;
                totalAvg += avg;
            }
            return totalAvg;
        }

        private string FormatNumber(double number)
        {
            // Formatted with exactly three decimal places.
            return $"{number:0.000}";
        }
    }
}
