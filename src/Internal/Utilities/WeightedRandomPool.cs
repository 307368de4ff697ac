/*
 * Picks values at random in proportion to their weights from _originalValues, which subclasses
 * fill directly or in Initialize. GetRandom() draws one value with replacement from the original
 * list. GetRandom(count) draws without replacement from a working copy, which is refilled from the
 * original once it is emptied. Each pick comes back as a new WeightedRandomValue, and mirrorable
 * values are marked mirrored on about half the draws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace Fennelia.Cartography.Internal.Utilities
{
	public struct WeightedRandomValue<TIdentifier, TValue> : IWeightedValue<TIdentifier,TValue>
	{
		public TIdentifier identifier;
		public TValue value;
		public bool mirrored;

		TIdentifier IWeightedValue<TIdentifier, TValue>.identifier => identifier;
		TValue IWeightedValue<TIdentifier, TValue>.value => value;
		float IWeightedValue<TIdentifier, TValue>.weight => 0f;
		bool IWeightedValue<TIdentifier, TValue>.mirrorable => mirrored;
	}

	public abstract class WeightedValues<TIdentifier, TValue>
	{
		[NonSerialized] private List<IWeightedValue<TIdentifier, TValue>> _currentValues;
		[NonSerialized] private float[] _cumulativeWeights;
		[NonSerialized] private bool _isInitialized;
		[NonSerialized] private List<IWeightedValue<TIdentifier, TValue>> _tempList;

		protected List<IWeightedValue<TIdentifier, TValue>> _originalValues = new List<IWeightedValue<TIdentifier, TValue>>();

		/// <summary>
		/// Runs once per SetDirty, building the working copy from _originalValues after Initialize
		/// has had the chance to fill it.
		/// </summary>
		private void TryInitialize()
		{
			if (_isInitialized)
				return;

			Initialize();

			_currentValues = new List<IWeightedValue<TIdentifier, TValue>>(32);

			_currentValues.AddRange(_originalValues);

			_tempList = new List<IWeightedValue<TIdentifier, TValue>>(32);
			_isInitialized = true;
		}

		/// <summary>
		/// Forces the next draw to rerun Initialize and rebuild the working copy and the cumulative
		/// weights.
		/// </summary>
		public void SetDirty()
		{
			_cumulativeWeights = null;
			_isInitialized = false;
		}

		protected virtual void Initialize() { }

		public IWeightedValue<TIdentifier, TValue> GetRandom()
		{
			TryInitialize();

			// Cached cumulative weights are rebuilt when missing or when the list length has
			// changed.
			if (_originalValues != null)
				if (_cumulativeWeights == null || _cumulativeWeights.Length != _originalValues.Count)
					_cumulativeWeights = GetCumulativeWeights(_originalValues);

			return GetRandom(_originalValues, _cumulativeWeights, out int index);
		}

		/// <summary>
		/// Returns the shared internal list, which the next call clears and refills.
		/// </summary>
		public List<IWeightedValue<TIdentifier, TValue>> GetRandom(int count)
		{
			TryInitialize();

			_tempList.Clear();

			for (int i = 0; i < count; i++)
			{
				// The working copy is refilled once it runs out, so a value repeats only after
				// every value has been drawn in the current round.
				if (_currentValues.Count == 0)
				{
					_currentValues.Clear();

					_currentValues.AddRange(_originalValues);
				}

				float[] cumulatives = GetCumulativeWeights(_currentValues);

				IWeightedValue<TIdentifier, TValue> result = GetRandom(_currentValues, cumulatives, out int index);

				_currentValues.RemoveAt(index);

				_tempList.Add(result);
			}

			return _tempList;
		}

		/// <summary>
		/// Running totals, e.g. weights 1, 3, 2 give 1, 4, 6.
		/// </summary>
		private static float[] GetCumulativeWeights(IReadOnlyList<IWeightedValue<TIdentifier, TValue>> values)
		{
			float total = 0f;

			float[] result = new float[values.Count];

			for (int i = 0; i < values.Count; i++)
			{
				total += values[i].weight;

				result[i] = total;
			}

			return result;
		}

		private static IWeightedValue<TIdentifier, TValue> GetRandom(IReadOnlyList<IWeightedValue<TIdentifier, TValue>> values, float[] cumulatives, out int index)
		{
			// An empty list gives null with index 0.
			if (values.Count == 0)
			{
				index = 0;
				return null;
			}

			float total = cumulatives[cumulatives.Length - 1];

			float value = UnityEngine.Random.Range(0f, total);

			// BinarySearch returns an exact match, or the complement of the first total above the
			// value; with totals 1, 4, 6, a value of 2.5 returns ~1 and selects index 1, the entry
			// of weight 3.
			index = Array.BinarySearch(cumulatives, value);

			if (index < 0)
				index = ~index;

			IWeightedValue<TIdentifier, TValue> result = values[index];

			return new WeightedRandomValue<TIdentifier, TValue>
			{
				identifier = result.identifier,
				value = result.value,
				mirrored = result.mirrorable && UnityEngine.Random.value > 0.5f
			};
		}
	}
}
