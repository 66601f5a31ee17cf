namespace ForgeFrameGen;

/// <summary>Which upscaler runs the mode (Plugin.Upscaler).</summary>
internal enum UpscalerMethod { Auto, DLSS, FSR, Off }

/// <summary>The upscaling mode (Plugin.Mode).</summary>
internal enum DlssMode { DLAA, Quality, Balanced, Performance, UltraPerformance }

/// <summary>The DLSS model (Plugin.Preset); UpscaleMenu indexes its hints by these values.</summary>
internal enum DlssPreset { Auto, K, M, L }

/// <summary>How the upscaler learns the picture's brightness (Plugin.Exposure).</summary>
internal enum DlssExposure { Auto, Fixed }

/// <summary>Which frame generator runs (Plugin.FrameGeneration).</summary>
internal enum FrameGenerationMethod { Off, Auto, DLSS, FSR }

/// <summary>NVIDIA Reflex low latency with DLSS Frame Generation (Plugin.Reflex).</summary>
internal enum ReflexMode { On, Boost }
