/*
 * Choice lists for the theme, the menu layout and the font size.
 */
namespace BririFen.Services;

public enum ThemeEnum { System, Light, Dark }

public enum MenuStyle { Ribbon, Classic }

public enum FontSize { Normal, Large, XLarge }
