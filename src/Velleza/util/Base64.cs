namespace velleza.util
{
	using velleza.util;

	class Base64
	{
	}
}
