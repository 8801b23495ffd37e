/*
 * Keeps two labels showing a profile's username and skill rating, taken from User.Me when
 * MyProfile is set and from ShowProfile otherwise.
 */
using TMPro;
using UnityEngine;

public class ProfileItem : MonoBehaviour
{
    public TextMeshProUGUI Username;
    public TextMeshProUGUI Rank;
    public User ShowProfile;
    public bool MyProfile = true;

    void Update()
    {
        User profile = this.MyProfile ? User.Me : this.ShowProfile;
        if (profile != null)
        {
            SetValue(this.Username, profile.Username);
            SetValue(this.Rank, profile.SkillRating.ToString());
        }
    }

    void SetValue(TextMeshProUGUI item, string value)
    {
        // Writes only on change, since Update calls this every frame.
        if (item.text != value)
            item.text = value;
    }
}
