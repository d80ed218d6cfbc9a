namespace RalroVia.App.Features;

/// <summary>What a <see cref="PrefItem"/> shows: a group heading, a check box, a choice, a number, a text, a button or a note.</summary>
public enum PrefKind { Group, Check, Choice, Number, Text, Button, Note }
