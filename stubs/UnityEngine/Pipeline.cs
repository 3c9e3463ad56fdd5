// Stand-in for Unity's render pipeline settings and HDRP's asset (plain: the running pipeline is a snapshot of its asset).
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine
{
    public static partial class QualitySettings
    {
        public static RenderPipelineAsset renderPipeline { get; } = new HDRenderPipelineAsset { name = "HDRenderPipelineAsset" };
    }
}

namespace UnityEngine.Rendering
{
    public static partial class GraphicsSettings
    {
        // The quality level's asset (there is no other).
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline;
    }

    public abstract partial class RenderPipelineAsset : ScriptableObject
    {
        protected internal abstract RenderPipeline CreatePipeline();
    }

    public partial class RenderPipeline
    {
        public RenderPipelineAsset asset { get; }
        public bool disposed { get; private set; }

        public RenderPipeline(RenderPipelineAsset asset)
        {
            this.asset = asset;
        }

        internal void Dispose()
        {
            disposed = true;
        }
    }

    public static partial class RenderPipelineManager
    {
        // Stand-in only: how many times CleanupRenderPipeline ran.
        public static int RestartCount { get; private set; }

        public static RenderPipeline currentPipeline { get; private set; }

        static RenderPipelineManager()
        {
            PrepareRenderPipeline();
            Engine.FrameStarting += PrepareRenderPipeline;
        }

        static void CleanupRenderPipeline()
        {
            currentPipeline?.Dispose();
            currentPipeline = null;
            RestartCount++;
        }

        // Each frame: (re)build the pipeline when there is none or its asset was swapped.
        static void PrepareRenderPipeline()
        {
            RenderPipelineAsset asset = GraphicsSettings.currentRenderPipeline;
            if (currentPipeline != null && !currentPipeline.disposed && (object)currentPipeline.asset == asset)
            {
                return;
            }
            currentPipeline?.Dispose();
            currentPipeline = asset != null ? asset.CreatePipeline() : null;
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public partial struct XRPipelineSettings
    {
        public bool singlePass;
    }

    public partial struct RenderPipelineSettings
    {
        public XRPipelineSettings xrSettings;
    }

    public partial class HDRenderPipelineAsset : RenderPipelineAsset
    {
        private RenderPipelineSettings m_RenderPipelineSettings;

        public HDRenderPipelineAsset()
        {
            m_RenderPipelineSettings.xrSettings.singlePass = true;
        }

        protected internal override RenderPipeline CreatePipeline() => new HDRenderPipeline(this, m_RenderPipelineSettings);
    }

    public partial class HDRenderPipeline : RenderPipeline
    {
        // The eye mode the pipeline was built with; later edits of the asset need a rebuild.
        public bool singlePass { get; }

        public HDRenderPipeline(HDRenderPipelineAsset asset, RenderPipelineSettings settings) : base(asset)
        {
            singlePass = settings.xrSettings.singlePass;
        }
    }
}
