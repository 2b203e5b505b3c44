// Stand-ins for the acquisition station's module base (NovelModuleBaseNS), the 3D volume model
// (Novel3DModel) and WPF's UserControl, a placeholder since WPF does not run under Mono.

namespace System.Windows.Controls
{
    public class UserControl { }
}

namespace NovelModuleBaseNS
{
    public abstract class NovelModuleBase
    {
        public abstract string ModelName { get; }
        public abstract string ModelDisplayText { get; }
        public abstract string ModuleIconFile { get; }
        public abstract bool StartOnLoad { get; }
        public abstract System.Windows.Controls.UserControl CreateConfigurationPanel();
        public abstract System.Windows.Controls.UserControl CreateView();
        public abstract bool DestroyView(string workflowUID);
    }
}

namespace Novel3DModel
{
    /// <summary>A volume of frames of width x height samples, set frame by frame.</summary>
    public class Novel3DVolumeModel
    {
        public Novel3DVolumeModel(ushort width, ushort height, ushort frameCount, ushort bitsAllocated, ushort blockSize, bool isSigned, bool copyData)
        {
            Width = width;
            Height = height;
            Frames = new ushort[frameCount][];
        }

        public ushort Width { get; private set; }
        public ushort Height { get; private set; }
        public ushort[][] Frames { get; private set; }

        public void SetImageData(ushort[] data, int frameIndex, bool copyData)
        {
            Frames[frameIndex] = copyData ? (ushort[])data.Clone() : data;
        }
    }
}
