using System;

namespace Galvorix.Core.Guides;

/// <summary>Which axes a snap applies to.</summary>
[Flags]
public enum GuideAxes { None = 0, X = 1, Y = 2, Both = X | Y }

/// <summary>What a guide is taken from.</summary>
public enum GuideKind { PageCentre, Margin, Element, Baseline, Level }

/// <summary>The modifier keys a pointer event carried, each flag set where its key was down.</summary>
[Flags]
public enum GuideModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Super = 8 }
