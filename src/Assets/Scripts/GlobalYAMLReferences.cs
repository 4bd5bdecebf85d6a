/*
 * Holds Inspector-assigned scene objects, sprites, a font and a prefab, reached through the static
 * instance that Awake sets.
 */
using UnityEngine;

public class GlobalYAMLReferences : MonoBehaviour
{
  public static GlobalYAMLReferences instance;

  public GameObject Canvas;
  public GameObject LoadedFileName;
  public GameObject btnNewFile;
  public GameObject btnFiles;
  public GameObject btnRunCalibrationTest;

  public Sprite InputFieldBackground;
  public Sprite Background;

  public Font DejaVuSansMono;

  public GameObject SegmentCalibrationWindowPrefab;

  void Awake()
  {
    instance = this;
  }
}
