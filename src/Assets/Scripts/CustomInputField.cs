/*
 * Replaces the typing behaviour of a Unity InputField with its own. The built-in field is held
 * non-interactable while Update reads Input.inputString and the arrow, Delete, Home and End keys
 * each frame, edits the text directly, and moves a separate "|" Text used as a blinking caret. All
 * caret and scroll arithmetic assumes every character is CharacterWidth pixels wide, which is why
 * Awake swaps in a monospaced font. Scrolling shifts the text RectTransform left, and an added
 * Mask clips what spills out. A click focuses one field after clearing all others; Submit or a
 * click outside ends focus and fires onEndEdit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(InputField))]
public class CustomInputField : EventTrigger
{
  /// <summary>
  /// Update does nothing unless this is true. It is fixed once for every instance from
  /// Environment.RunningOn3110.
  /// </summary>
  public static bool Enabled = Environment.RunningOn3110;

  private static bool CaretInvisible = false;

  private bool interactable;
  public bool isFocused;
  private InputField OverriddenInputField;
  private RectTransform OverriddenInputFieldTextRect;
  [SerializeField]
  private bool ShowingPlaceholderText;
  private int CharacterWidth;
  private int ClampedMaxCharacters;

  [SerializeField]
  private float TimeBetweenBlinks = 0.5f;
  private Text Caret;
  private RectTransform CaretRect;
  private const char CaretCharacter = '|';
  private float TimeOfNextBlink;

  /// <summary>
  /// A field can take focus only if MakeInteractable enabled it and the underlying InputField is
  /// not read-only.
  /// </summary>
  private bool Focusable
  {
    get
    {
      return interactable && !OverriddenInputField.readOnly;
    }
  }

  /// <summary>
  /// Text length not counting one caret character, when the text contains a caret character.
  /// </summary>
  private int TextLength
  {
    get
    {
      if (OverriddenInputField.text.IndexOf(CaretCharacter) == -1)
      {
        return OverriddenInputField.text.Length;
      }
      else
      {
        if (OverriddenInputField.text.Length == 0)
        {
          return 0;
        }
        return OverriddenInputField.text.Length - 1;
      }
    }
  }

  private static char AntiCaret
  {
    get
    {
      CaretInvisible = !CaretInvisible;
      var caret = '|';
      CaretInvisible = !CaretInvisible;
      return caret;
    }
  }

  /// <summary>
  /// Converts the caret's local x into a character index by dividing by CharacterWidth and
  /// truncating. With width 8, an x of 40 gives index 5. SetCaretPosition writes positions as
  /// multiples of CharacterWidth so they divide back evenly.
  /// </summary>
  private int CaretPosition
  {
    get
    {
      return (int)(CaretRect.localPosition.x / CharacterWidth);
    }
  }

  /// <summary>
  /// Caret index relative to the visible left edge of this field, not the start of the text. That
  /// edge is the field's world x less width times pivot.x. The distance to it is truncated to an
  /// int before the integer division, and then 1 is subtracted; with distance 45 and width 8 this
  /// gives 5 - 1 = 4. A negative value means the caret has scrolled out on the left.
  /// </summary>
  private int ClampedCaretPosition
  {
    get
    {
      RectTransform self = gameObject.GetComponent<RectTransform>();
      Vector3 trueCaretPosition = CaretRect.position;
      Vector3 leftAnchor = new Vector3(transform.position.x - self.rect.width * self.pivot.x, CaretRect.position.y);
      return (int)Vector3.Distance(trueCaretPosition, leftAnchor) / CharacterWidth - 1;
    }
  }

  void Awake()
  {
    OverriddenInputField = GetComponent<InputField>();

    // A monospaced font is needed so that CharacterWidth holds for every character.
    OverriddenInputField.textComponent.font = GlobalYAMLReferences.instance.DejaVuSansMono;

    OverriddenInputField.gameObject.AddComponent<Mask>();

    OverriddenInputFieldTextRect = OverriddenInputField.textComponent.GetComponent<RectTransform>();
    // A left pivot lets the text rect grow rightward as FitTextTransformToText widens it. The
    // 10-unit inset is the unscrolled starting position that ScrollTextFieldHorizontally moves
    // from.
    OverriddenInputFieldTextRect.pivot = new Vector2(0.0f, 0.5f);
    OverriddenInputFieldTextRect.anchoredPosition = new Vector2(10.0f, OverriddenInputFieldTextRect.anchoredPosition.y);
    OverriddenInputField.onValueChanged.AddListener(FitTextTransformToText);

    GameObject caretObject = new GameObject();
    Caret = caretObject.AddComponent<Text>();
    Caret.font = (Font)Resources.GetBuiltinResource(typeof(Font), "Arial.ttf");
    Caret.color = OverriddenInputField.textComponent.color;
    Caret.text = CaretCharacter.ToString();
    Caret.alignment = TextAnchor.MiddleCenter;
    CaretRect = caretObject.GetComponent<RectTransform>();
    CaretRect.SetParent(OverriddenInputField.textComponent.transform);
    AnchorPreset.LEFT_MIDDLE.Apply(CaretRect);
    EnableCaret(false);

    // Integer arithmetic, e.g. fontSize 14 gives (14 / 3) * 2 = 8 pixels. A 200-wide text rect
    // then gives ClampedMaxCharacters = 25 visible characters.
    CharacterWidth = (OverriddenInputField.textComponent.fontSize / 3) * 2;
    ClampedMaxCharacters = (int)(OverriddenInputFieldTextRect.rect.width / CharacterWidth);

    FitTextTransformToText();

    // The field's starting interactable flag is captured first, because the next lines leave the
    // InputField itself non-interactable with no transition. Transition is changed while
    // interactable is briefly true.
    MakeInteractable(OverriddenInputField.interactable);
    OverriddenInputField.interactable = true;
    OverriddenInputField.transition = Selectable.Transition.None;
    OverriddenInputField.interactable = false;
  }

  void Update()
  {
    if (!Enabled)
    {
      return;
    }

    // The built-in field is forced off every frame so only this script edits the text.
    if (OverriddenInputField.interactable)
    {
      OverriddenInputField.interactable = false;
    }

    // On the first focused frame the caret appears at the end of the text. While unfocused, Update
    // stops here.
    if (isFocused && !Caret.enabled)
    {
      SetCaretPosition(OverriddenInputField.text.Length);
      EnableCaret(true);
    }
    else if (!isFocused)
    {
      return;
    }

    // The resize listener is removed while keys are applied, since each edit assigns text.
    // FitTextTransformToText is called explicitly after each character and the listener is
    // restored after the loop.
    OverriddenInputField.onValueChanged.RemoveListener(FitTextTransformToText);

    foreach (char c in Input.inputString)
    {
      //Backspace
      if (c == 8)
      {
        //Stop Deleting When No Text Left
        if (OverriddenInputField.text.Length != 0 && !ShowingPlaceholderText && CaretPosition > 0)
        {
          OverriddenInputField.text = OverriddenInputField.text.Remove(CaretPosition - 1, 1);
          MoveCaret(-1);
          if (ClampedCaretPosition < 0)
          {
            ScrollTextFieldHorizontally(ClampedCaretPosition);
          }
        }
      }
      else
      {
        //Enter Pressed
        if (c == '\n' || c == '\r')
        {
          // In a single-line field Enter submits but keeps focus, and the newline is not inserted.
          if (!OverriddenInputField.multiLine)
          {
            Submit(true);
            FitTextTransformToText();
            continue;
          }
        }
        //Control is needed to keep the text range the width of the container
        if ((OverriddenInputFieldTextRect.rect.width < (OverriddenInputField.text.Length + 1) * CharacterWidth) && (ClampedCaretPosition >= ClampedMaxCharacters))
        {
          // When one more character would overflow the rect and the caret is already at the right
          // edge, the text scrolls one character left before the insert.
          ScrollTextFieldHorizontally(1);
        }
        OverriddenInputField.text = OverriddenInputField.text.Insert(CaretPosition, c.ToString());
        MoveCaret(1);
      }
      FitTextTransformToText();
    }
    OverriddenInputField.onValueChanged.AddListener(FitTextTransformToText);

    //Arrow Key Input
    if (Input.GetKeyDown(KeyCode.LeftArrow))
    {
      MoveCaret(-1);
    }
    else if (Input.GetKeyDown(KeyCode.RightArrow))
    {
      MoveCaret(1);
    }
    else if (Input.GetKeyDown(KeyCode.Delete))
    {
      if (OverriddenInputField.text.Length > CaretPosition)
      {
        OverriddenInputField.text = OverriddenInputField.text.Remove(CaretPosition, 1);
      }
    }
    else if (Input.GetKeyDown(KeyCode.Home))
    {
      // CaretPosition minus ClampedCaretPosition is how many characters are scrolled off the left.
      // Scrolling by its negative returns the text to its unscrolled position. Caret at 30 with 25
      // hidden scrolls by -25.
      ScrollTextFieldHorizontally(-(CaretPosition - ClampedCaretPosition));
      SetCaretPosition(0);
    }
    else if (Input.GetKeyDown(KeyCode.End))
    {
      if (OverriddenInputField.text.Length > ClampedMaxCharacters)
      {
        // Scrolls so the last ClampedMaxCharacters characters are visible, allowing for the amount
        // already scrolled, and only when the text is longer than the field.
        ScrollTextFieldHorizontally(OverriddenInputField.text.Length - ClampedMaxCharacters - (CaretPosition - ClampedCaretPosition));
      }
      SetCaretPosition(OverriddenInputField.text.Length);
    }

    //Caret
    if (TimeOfNextBlink <= Time.time)
    {
      // Blinking swaps the caret text between "|" and empty every TimeBetweenBlinks seconds.
      // SetCaretPosition restarts this so the caret is visible right after it moves.
      Caret.text = (Caret.text == CaretCharacter.ToString()) ? string.Empty : CaretCharacter.ToString();
      TimeOfNextBlink = Time.time + TimeBetweenBlinks;
    }

    //Placeholder
    ShowingPlaceholderText = OverriddenInputField.text.Equals(string.Empty);
    if (ShowingPlaceholderText)
    {
      OverriddenInputField.placeholder.GetComponent<Text>().enabled = true;
    }
    else
    {
      OverriddenInputField.placeholder.GetComponent<Text>().enabled = false;
    }

    //Mouse Press Stop Focusing This Input
    if (Input.GetMouseButton(0) && !RectTransformUtility.RectangleContainsScreenPoint(gameObject.GetComponent<RectTransform>(), Input.mousePosition, Camera.main))
    {
      Submit(false);
    }
  }

  public override void OnPointerClick(PointerEventData pointerEventData)
  {
    // Clears focus on every CustomInputField first, so a click leaves at most this one focused.
    UnfocusAll();
    isFocused = Focusable;
  }

  /// <summary>
  /// Disabling also drops focus and hides the caret. Read-only fields keep the input background
  /// sprite; editable but disabled fields get the plain background.
  /// </summary>
  public void MakeInteractable(bool interactable)
  {
    this.interactable = interactable;
    if (Focusable)
    {
      OverriddenInputField.image.sprite = GlobalYAMLReferences.instance.InputFieldBackground;
    }
    else
    {
      isFocused = false;
      EnableCaret(false);
      if (OverriddenInputField.readOnly)
      {
        OverriddenInputField.image.sprite = GlobalYAMLReferences.instance.InputFieldBackground;
      }
      else
      {
        OverriddenInputField.image.sprite = GlobalYAMLReferences.instance.Background;
      }
    }
  }

  [SerializeField]
  private void FitTextTransformToText(string dummy = "")
  {
    // The text rect is sized to exactly text length times CharacterWidth.
    OverriddenInputFieldTextRect.sizeDelta = new Vector2(OverriddenInputField.text.Length * CharacterWidth, OverriddenInputFieldTextRect.sizeDelta.y);
  }

  private void ScrollTextFieldHorizontally(int numberOfCharacters)
  {
    // Positive counts shift the text left by that many character widths; negative counts shift it
    // right.
    OverriddenInputFieldTextRect.anchoredPosition = new Vector2(OverriddenInputFieldTextRect.anchoredPosition.x - (numberOfCharacters * CharacterWidth), OverriddenInputFieldTextRect.anchoredPosition.y);
  }

  //Caret Specific Methods
  private void SetCaretPosition(int i)
  {
    Caret.text = CaretCharacter.ToString();
    TimeOfNextBlink = Time.time + TimeBetweenBlinks;
    CaretRect.anchoredPosition = new Vector2(i * CharacterWidth, 2);
  }

  /// <summary>
  /// The caret stays between 0 and the text length. After a move, the view scrolls just enough to
  /// bring the caret back inside the visible range on either side.
  /// </summary>
  private void MoveCaret(int n)
  {
    if (n < 0 && CaretPosition > 0)
    {
      SetCaretPosition(CaretPosition + n);
      if (ClampedCaretPosition < 0)
      {
        ScrollTextFieldHorizontally(ClampedCaretPosition);
      }
    }
    else if (n > 0 && CaretPosition < OverriddenInputField.text.Length)
    {
      SetCaretPosition(CaretPosition + n);
      if (ClampedCaretPosition > ClampedMaxCharacters)
      {
        ScrollTextFieldHorizontally(ClampedCaretPosition - ClampedMaxCharacters);
      }
    }
  }

  private void InsertCaret(int i)
  {
    if (i == -1)
    {
      OverriddenInputField.text += CaretCharacter.ToString();
    }
    else
    {
      if (i <= TextLength)
      {
        OverriddenInputField.text = OverriddenInputField.text.Insert(i, CaretCharacter.ToString());
      }
    }
  }

  private void RemoveCaret()
  {
    if (OverriddenInputField.text.IndexOf(CaretCharacter) != -1)
    {
      OverriddenInputField.text = OverriddenInputField.text.Remove(OverriddenInputField.text.IndexOf(CaretCharacter), 1);
    }
  }

  private void EnableCaret(bool enable)
  {
    Caret.enabled = enable;
  }

  //InputField has a similar method by name ActivateInputField() we don't want to call this.
  private void Submit(bool remainFocused = false)
  {
    isFocused = remainFocused;
    EnableCaret(false);
    OverriddenInputField.onEndEdit.Invoke(OverriddenInputField.text);
  }

  private static void UnfocusAll()
  {
    CustomInputField[] inputs = FindObjectsOfType<CustomInputField>();
    foreach (CustomInputField input in inputs)
    {
      input.isFocused = false;
    }
  }

  /// <summary>
  /// Adds the component only to single-line InputFields that lack one, so repeated calls never
  /// stack duplicates.
  /// </summary>
  public static void AttachToAllInputFields()
  {
    InputField[] inputFields = FindObjectsOfType<InputField>();
    foreach (var inputField in inputFields)
    {
      if (!inputField.multiLine && inputField.gameObject.GetComponent<CustomInputField>() == null)
      {
        inputField.gameObject.AddComponent<CustomInputField>();
      }
    }
  }
}
