using System;
using UnityEngine;

/// <summary>
/// A currency of the shop and its icon.
/// </summary>
[Serializable]
public class CurrencyDef
{
    public string currencyID = "";
    public Sprite currencyIcon;
}
