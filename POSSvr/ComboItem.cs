/*
 * Pairs a display name with a stored value, and ToString yields only the name.
 */
namespace POSSvr
{
	public class ComboItem
	{
		public string value;
		public string name;

		/// <summary>
		/// The arguments come in the order name then value, which is the reverse of the field
		/// declarations.
		/// </summary>
		public ComboItem(string name, string value)
		{
			this.name = name;
			this.value = value;
		}

		public override string ToString()
		{
			return name;
		}
	}
}
