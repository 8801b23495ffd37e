/*
 * Sets an item button's icon sprite and tint. The locked state puts the given material on both the
 * background and the icon and shows the lock overlay; unlocking clears both materials and hides
 * the overlay.
 */
using UnityEngine;
using UnityEngine.UI;

public class CharacterItemButtonHelper : MonoBehaviour
{
	public Image bg;
	public Image icon;

	public GameObject lockObject;

	public void SetSprite(Sprite sprite, Color color)
	{
		this.icon.sprite = sprite;
		this.icon.color = color;
	}

	public void SetLockedState(bool locked, Material lockedMaterial)
	{
		if (locked) 
		{
			this.bg.material = lockedMaterial;
			this.icon.material = lockedMaterial;

			lockObject.SetActive (true);
		} 
		else 
		{
			this.bg.material = null;
			this.icon.material = null;

			lockObject.SetActive (false);
		}
	}
}
