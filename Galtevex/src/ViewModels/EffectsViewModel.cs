/*
 * Groups the engine, road texture and turbulence effect view models, all built over the same
 * profile editor. Load hands each its part of an EffectsConfig, and Build gathers their individual
 * configs back into a new one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galtevex.Localization;
using Galtevex.Models;

namespace Galtevex.ViewModels
{
    public class EffectsViewModel : ViewModelBase
    {
        public EngineEffectViewModel Engine { get; }
        public RoadTextureEffectViewModel RoadTexture { get; }
        public TurbulenceEffectViewModel Turbulence { get; }

        public EffectsViewModel(ProfileEditorViewModel ed)
        {
            Engine = new EngineEffectViewModel(ed);
            RoadTexture = new RoadTextureEffectViewModel(ed);
            Turbulence = new TurbulenceEffectViewModel(ed);
        }

        public void Load(EffectsConfig c)
        {
            Engine.Load(c.Engine);
            RoadTexture.Load(c.RoadTexture);
            Turbulence.Load(c.Turbulence);
        }

        public EffectsConfig Build() => new()
        {
            Engine = Engine.Build(),
            RoadTexture = RoadTexture.Build(),
            Turbulence = Turbulence.Build(),
        };
    }
}
