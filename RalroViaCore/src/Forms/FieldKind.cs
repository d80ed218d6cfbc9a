namespace RalroVia.Core.Forms;

/// <summary>
/// What a form field is. Text, Checkbox, RadioButton, ComboBox, ListBox, PushButton and Signature are
/// the PDF field types; DateField (a text field with a date format), Image (a button showing a picture)
/// and Barcode/QrCode (a read-only text field drawn as a QR code of other fields) are this program's.
/// </summary>
public enum FieldKind { Text, Checkbox, RadioButton, ComboBox, ListBox, PushButton, Signature, DateField, Image, Barcode, QrCode }

/// <summary>How a text field's value is checked and shown; Plain shows it as typed.</summary>
public enum FieldFormat { None, Number, Percent, Money, Date, Phone, Plain }
