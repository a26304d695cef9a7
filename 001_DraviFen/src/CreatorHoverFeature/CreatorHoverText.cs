using System.Security;

namespace DraviFen.CreatorHoverFeature;

internal static class CreatorHoverText
{
	/// <summary>
	/// The ZDO key that holds the name of the player who placed a ship or cart.
	/// </summary>
	internal static readonly int CreatorNameHash = "Braterel_CreatorName".GetStableHashCode();

	/// <summary>
	/// Adds the stored creator name on its own line. A piece without a valid view or a stored name
	/// leaves the text as it is.
	/// </summary>
	internal static void Append(Piece? piece, ref string text)
	{
		ZNetView? view = piece == null ? null : piece.GetComponent<ZNetView>();
		if (view == null || !view.IsValid())
		{
			return;
		}
		string name = view.GetZDO().GetString(CreatorNameHash, "");
		if (name.Length > 0)
		{
			// Escaped so markup in a player name is not read as rich-text tags.
			text += "\nBuilt by " + SecurityElement.Escape(name);
		}
	}
}
