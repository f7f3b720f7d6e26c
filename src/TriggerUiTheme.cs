/*
 * Restyles Image and RawImage graphics under this object while the owner's body is selected, and
 * puts the tracked values back otherwise. Sync runs every LateUpdate: it refreshes the binding
 * list at most every 0.2 s, then pushes sprites, textures and materials from TriggerUiAssets and
 * colors from UiPalette through each Binding. Configure must be called first; until then Sync only
 * restores. Nested themes split the hierarchy: a graphic belongs only to its nearest
 * TriggerUiTheme ancestor, and a newly configured theme takes its subtree back from the nearest
 * theme above it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TriggerRailgunner {
  /// <summary>
  /// The high execution order makes this LateUpdate run after most other scripts' LateUpdate, so
  /// other scripts' writes are overridden in the same frame.
  /// </summary>
  [DefaultExecutionOrder(32000)]
  public sealed class TriggerUiTheme : MonoBehaviour {
    private sealed class Binding {
      internal readonly Graphic Graphic;
      private readonly UiOverride<Sprite> sprite = new UiOverride<Sprite>();
      private readonly UiOverride<Sprite> overrideSprite = new UiOverride<Sprite>();
      private readonly UiOverride<Texture> texture = new UiOverride<Texture>();
      private readonly UiOverride<Material> material = new UiOverride<Material>();
      private readonly UiOverride<Color> color = new UiOverride<Color>();

      internal Binding(Graphic graphic) {
        Graphic = graphic;
      }

      /// <summary>
      /// all is true only for the skill icon binding and is passed on to Gold and Tint.
      /// </summary>
      internal void Apply(bool all) {
        if (!Graphic) return;
        var image = Graphic as Image;
        var raw = Graphic as RawImage;
        if (image) {
          var observed = sprite.Observe(image.sprite);
          sprite.Apply(image.sprite, TriggerUiAssets.Gold(observed, all), value => image.sprite = value);
          var currentOverride = TriggerUI.Read(image, "m_OverrideSprite") as Sprite;
          var observedOverride = overrideSprite.Observe(currentOverride);
          overrideSprite.Apply(currentOverride, TriggerUiAssets.Gold(observedOverride, all), value => image.overrideSprite = value);
        }
        if (raw) {
          var observed = texture.Observe(raw.texture);
          texture.Apply(raw.texture, TriggerUiAssets.Gold(observed, all), value => raw.texture = value);
        }
        // The raw m_Material field is read because the material property falls back to a default
        // material when the field is unset.
        var currentMaterial = TriggerUI.Read(Graphic, "m_Material") as Material;
        var observedMaterial = material.Observe(currentMaterial);
        material.Apply(currentMaterial, TriggerUiAssets.Gold(observedMaterial, all), value => Graphic.material = value);
        TriggerUiAssets.Maintain(Graphic.material, all);
        var observedColor = color.Observe(Graphic.color);
        color.Apply(Graphic.color, UiPalette.Tint(observedColor, all), value => Graphic.color = value);
      }

      /// <summary>
      /// Properties are restored in reverse of the order Apply writes them, with the override
      /// sprite before the sprite.
      /// </summary>
      internal void Restore() {
        if (!Graphic) return;
        var image = Graphic as Image;
        var raw = Graphic as RawImage;
        if (image) {
          overrideSprite.Restore(TriggerUI.Read(image, "m_OverrideSprite") as Sprite, value => image.overrideSprite = value);
          sprite.Restore(image.sprite, value => image.sprite = value);
        }
        if (raw) texture.Restore(raw.texture, value => raw.texture = value);
        material.Restore(TriggerUI.Read(Graphic, "m_Material") as Material, value => Graphic.material = value);
        color.Restore(Graphic.color, value => Graphic.color = value);
      }
    }

    private readonly List<Binding> bindings = new List<Binding>();
    private Component owner;
    private Image skillImage;
    private bool configured;
    private float nextScan;

    internal void Configure(Component value, bool skill) {
      owner = value;
      // The skill image is re-read on every call, while the ancestor hand-off below runs only on
      // the first call.
      skillImage = skill ? TriggerUI.Read(owner, "iconImage") as Image : null;
      if (configured) return;
      configured = true;
      // Only the nearest ancestor theme releases this subtree; the search stops at the first one
      // found.
      for (var parent = transform.parent; parent; parent = parent.parent) {
        var theme = parent.GetComponent<TriggerUiTheme>();
        if (theme) {
          theme.ReleaseSubtree(transform);
          break;
        }
      }
      nextScan = 0f;
    }

    internal void Sync() {
      try {
        if (!configured || !TriggerUI.Selected(TriggerUI.Body(owner))) {
          Restore();
          return;
        }
        // Unscaled time keeps rescans going while timeScale is zero; a scan at 10.0 s allows the
        // next at 10.2 s or later.
        if (Time.unscaledTime >= nextScan) {
          Scan();
          nextScan = Time.unscaledTime + 0.2f;
        }
        foreach (var binding in bindings) binding.Apply(binding.Graphic == skillImage);
      } catch (System.Exception error) {
        Restore();
        TriggerUI.Warn(error);
      }
    }

    private void Scan() {
      // Iterates backwards so RemoveAt does not skip entries. A binding is dropped once its
      // graphic is destroyed or a nearer theme now owns it, and its values are restored first.
      for (var index = bindings.Count - 1; index >= 0; index--) {
        if (!bindings[index].Graphic || bindings[index].Graphic.GetComponentInParent<TriggerUiTheme>(true) != this) {
          bindings[index].Restore();
          bindings.RemoveAt(index);
        }
      }
      // Inactive children are included, so hidden graphics are bound before they appear.
      foreach (var graphic in GetComponentsInChildren<Graphic>(true)) {
        if (!(graphic is Image) && !(graphic is RawImage)) continue;
        if (graphic.GetComponentInParent<TriggerUiTheme>(true) != this) continue;
        // Linear search keeps each graphic bound at most once.
        var existing = false;
        foreach (var binding in bindings) {
          if (binding.Graphic == graphic) {
            existing = true;
            break;
          }
        }
        if (!existing) bindings.Add(new Binding(graphic));
      }
    }

    internal void ReleaseSubtree(Transform root) {
      for (var index = bindings.Count - 1; index >= 0; index--) {
        var graphic = bindings[index].Graphic;
        if (!graphic) continue;
        // Matches the root itself and every descendant, including inactive ones.
        if (graphic.transform == root || graphic.transform.IsChildOf(root)) {
          bindings[index].Restore();
          bindings.RemoveAt(index);
        }
      }
    }

    internal void Restore() {
      foreach (var binding in bindings) binding.Restore();
      // Resetting nextScan makes the next selected Sync rescan immediately.
      nextScan = 0f;
    }

    private void OnEnable() {
      TriggerUI.Track(this, true);
      nextScan = 0f;
    }

    private void LateUpdate() { Sync(); }

    private void OnDisable() { Restore(); }

    private void OnDestroy() {
      Restore();
      // Unregisters only after restoring, mirroring the registration in OnEnable.
      TriggerUI.Track(this, false);
    }
  }
}
