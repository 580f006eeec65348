using System.Windows.Forms;

namespace RENDAREN.Usb
{
    public enum UsbSpeed
    {
        Unknown = -1,
        Low = 0,
        Full = 1,
        High = 2,
        Super = 3,
        SuperPlus = 4
    }

    public enum UsbPanel // Máy tính để bàn/All-in-One thường phân loại các cổng dựa trên vị trí của chúng trên thân máy.
    {
        Top = 0,
        Bottom = 1,
        Left = 2,
        Right = 3,
        Front = 4, // Các cổng nằm ở mặt trước của thân máy (thường là bảng I/O mặt trước).
        Back = 5, // Các cổng nằm ở mặt sau của thân máy (thường là bảng I/O mặt sau chính).
        Unknown = 6
    }
}
