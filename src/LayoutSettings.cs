/// <summary>
/// Ten integer slots, all zero after construction.
/// </summary>
public sealed class LayoutSettings
{
    public int Slot0;
    public int Slot1;
    public int Slot2;
    public int Slot3;
    public int Slot4;
    public int Slot5;
    public int Slot6;
    public int Slot7;
    public int Slot8;
    public int Slot9;

    public LayoutSettings()
    {
    }
}
