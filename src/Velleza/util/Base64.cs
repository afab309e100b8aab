/*
 * Declares an empty util type with no members.
 */
namespace Velleza.util
{
	using Velleza.util;

	class Base64
	{
	}
}
