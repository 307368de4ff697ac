/*
 * Declares a read-only, covariant pairing of an identifier and a value, with a float weight and a
 * mirrorable flag.
 */
namespace Fennelia.Cartography.Internal.Utilities
{
	public interface IWeightedValue<out TIdentifier, out TValue>
	{
		TIdentifier identifier { get; }
		TValue value { get; }
		float weight { get; }
		bool mirrorable { get; }
	}
}
