/*
 * Declares an empty internal class whose only member is a public parameterless constructor.
 */
namespace vc.cppcli.modopts
{
    internal class ThisPointer
    {
        public ThisPointer()
        {
        }
    }
}
