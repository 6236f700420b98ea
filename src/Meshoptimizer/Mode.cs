/*
 * Defines a four-member enumeration whose members take the values 0 through 3.
 */
namespace Meshoptimizer
{
    public enum Mode
    {
        /// <summary>
        /// Value 0, so an unassigned Mode reads as Undefined.
        /// </summary>
        Undefined,
        Attributes,
        Triangles,
        Indices,
    }
}
