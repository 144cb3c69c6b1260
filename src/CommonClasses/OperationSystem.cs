/*
 * Declares an internal class whose only member is a parameterless constructor.
 */
namespace CommonClasses
{
    class OperationSystem
    {
        public OperationSystem()
        {
        }
    }
}
