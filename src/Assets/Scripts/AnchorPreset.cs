using UnityEngine;

// The anchor presets of the inspector, for RectTransforms made in code
public enum AnchorPreset
{
  LEFT_MIDDLE
}

public static class AnchorPresetExtensions
{
  /// <summary>
  /// Puts anchors and pivot on the left edge at half height; any preset without a case leaves the
  /// rect unchanged.
  /// </summary>
  public static void Apply(this AnchorPreset preset, RectTransform rect)
  {
    switch (preset)
    {
      case AnchorPreset.LEFT_MIDDLE:
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.0f, 0.5f);
        break;
    }
  }
}
