namespace Velleza
{
	/// <summary>
	/// Marks a sprite whose public Binding fields and public methods a layout below it can reach:
	/// `{Name}` attribute values bind to its Bindings, event attributes call its methods.
	/// </summary>
	public interface IBindingContext
	{
	}
}
