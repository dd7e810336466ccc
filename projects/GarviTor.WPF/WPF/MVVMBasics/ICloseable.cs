/*
 * Lets callers ask an implementer to close without knowing its type.
 */
namespace GarviTor.WPF.MVVMBasics
{
  public interface ICloseable
  {
    void Close();
  }
}
