/*
 * Three float step sizes: small, medium and large.
 */
namespace UBVS.ViewModels
{
  public interface IIncrement
  {
    float SmallIncrementValue { get; }
    float MediumIncrementValue { get; }
    float LargeIncrementValue { get; }
  }
}
