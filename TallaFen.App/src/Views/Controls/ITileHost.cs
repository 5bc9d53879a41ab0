using System.Windows;
using TallaFen.Models;

namespace TallaFen.Views.Controls;

/// <summary>Что плитка просит у окна-переключателя.</summary>
public interface ITileHost
{
    void TileClicked(WindowItem item);
    void SwitchTo(WindowItem item);
    void MoveToNextMonitor(WindowItem item);
    void Rename(WindowTile tile);
    void ClearName(WindowItem item);
    void TogglePin(WindowItem item);
    void ToggleWide(WindowItem item);
    void Peek(WindowTile tile);
    void Unpeek();
    bool IsPeeking(WindowTile tile);
    void HideWindow(WindowItem item);
    void CloseWindow(WindowItem item);
    void ShowMenu(WindowTile tile);
    void TileHover(WindowTile tile, bool over);
    void TileDragStart(WindowTile tile, Point grab);
    /// <param name="screen">Курсор в экранных пикселах (для Tiles.PointFromScreen).</param>
    void TileDragOver(WindowTile tile, Point screen);
    /// <summary>Плитку отпустили: новый порядок закрепляется.</summary>
    void TileDragEnd(WindowTile tile);
}
