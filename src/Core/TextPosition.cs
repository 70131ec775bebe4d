namespace MELDEMEX.Core
{
    /// <summary>
    /// Where a logged message is placed on its console line; the NewLine_ ones start a new line first.
    /// </summary>
    public enum TextPosition
    {
        Left,
        Center,
        Right,
        NewLine_Left,
        NewLine_Center,
        NewLine_Right
    }
}
