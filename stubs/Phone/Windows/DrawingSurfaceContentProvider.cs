// Stand-in for the phone platform's drawing surface content provider: there is no renderer here,
// so a provider exposes the text rows it would draw, which the console phone prints.
namespace Windows.Phone.Graphics.Interop
{
	public interface IDrawingSurfaceContentProvider
	{
		string[] TextRows { get; }
	}
}
