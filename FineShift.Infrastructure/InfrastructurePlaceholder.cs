/*
 * Holds an empty public class in the infrastructure namespace, with no members.
 */
namespace FineShift.Infrastructure
{
    public class InfrastructurePlaceholder
    {
    }
}
