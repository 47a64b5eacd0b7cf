/*
 * Tile view for material items that adds nothing to PortfolioTileVC.
 */
using Port;
using UnityEngine;

namespace Wild
{
public class PortfolioMaterialTileVC : PortfolioTileVC
{

}
}
