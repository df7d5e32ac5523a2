/*
 * Immutable pair of a license name and its text, as stored by LicenseManager.
 */
namespace Novell.Talsario.Taldeto {
public class License {
	private string name;
	private string content;

	public License (string name, string content)
	{
		this.name = name;
		this.content = content;
	}

	public string Name
	{
		get { return name; }
	}

	public string Content
	{
		get { return content; }
	}
}
}
