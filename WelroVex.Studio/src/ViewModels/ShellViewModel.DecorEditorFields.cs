/*
 * Holds the bindable state for the Studio shell's chroma key tuning, image overlay, avatar
 * placement and decor text and frame layer editors. Each [ObservableProperty] field is turned by
 * the CommunityToolkit source generator into a public property that raises change notifications,
 * so views can bind to it directly.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels
{
    /// <summary>
    /// Główny ViewModel okna Studio.
    /// </summary>
    public partial class ShellViewModel : ObservableObject
    {
        // ── Sterowanie keying i scale ────────────────────────────────────────

        [ObservableProperty] private double _chromaSmoothness;
        /// <summary>
        /// Like every field here, the generated ChromaSpill property raises no notification when it
        /// is set to the value it already holds.
        /// </summary>
        [ObservableProperty] private double _chromaSpill;

        // ── Overlay obrazu (PNG/JPG nad Chroma Key) ──────────────────────────

        [ObservableProperty] private string  _overlayImagePath;
        /// <summary>
        /// Button captions are kept as observable strings, so a bound caption updates whenever code
        /// changes the value. They default to English text.
        /// </summary>
        [ObservableProperty] private string  _browseOverlayLabel = "Browse";
        [ObservableProperty] private string  _showOverlayLabel   = "Show";
        [ObservableProperty] private bool    _showOverlayImage   = true;
        /// <summary>
        /// The overlay starts at 0,0 with a size of 1.0 by 1.0.
        /// </summary>
        [ObservableProperty] private double _overlayNormX;
        [ObservableProperty] private double _overlayNormY;
        [ObservableProperty] private double _overlayNormW = 1.0;
        [ObservableProperty] private double _overlayNormH = 1.0;

        // ── Decor layer editor ───────────────────────────────────────────────

        [ObservableProperty] private bool _showDecorLayerEditor;

        /// <summary>
        /// This field starts as null, so bindings to it must handle a null value.
        /// </summary>
        [ObservableProperty] private SceneLayerVm? _selectedSceneLayer;

        // ── Avatar placement ─────────────────────────────────────────────────

        [ObservableProperty] private double _avatarNormX;
        [ObservableProperty] private double _avatarNormY;
        /// <summary>
        /// The avatar's default size of 0.5 by 0.5 is half the overlay's default 1.0 by 1.0.
        /// </summary>
        [ObservableProperty] private double _avatarNormW = 0.5;
        [ObservableProperty] private double _avatarNormH = 0.5;

        // ── Decor: avatar visibility ─────────────────────────────────────────

        [ObservableProperty] private bool _avatarLayerVisible = false;

        // ── Decor: text layer editor ─────────────────────────────────────────

        [ObservableProperty] private double _decorTextNormX    = 0.1;
        /// <summary>
        /// With these defaults, X + W = 0.1 + 0.8 = 0.9 and Y + H = 0.5 + 0.35 = 0.85, so the text
        /// box stays under 1.0 on both axes.
        /// </summary>
        [ObservableProperty] private double _decorTextNormY    = 0.5;
        [ObservableProperty] private double _decorTextNormW    = 0.8;
        [ObservableProperty] private double _decorTextNormH    = 0.35;
        [ObservableProperty] private double _decorFrameNormX;
        [ObservableProperty] private double _decorFrameNormY;
        [ObservableProperty] private string _decorSectionLabel = "Sections";
        [ObservableProperty] private string _decorTextLabel    = "Text";
        [ObservableProperty] private string _decorText         = "Text";
        [ObservableProperty] private string _showDecorTextLabel = "Show";
        /// <summary>
        /// Decor text starts hidden. The frame's flags below also start false.
        /// </summary>
        [ObservableProperty] private bool   _showDecorText      = false;
        [ObservableProperty] private string _decorTextColor     = "#FFFFFF";

        // ── Decor: frame layer editor ────────────────────────────────────────

        [ObservableProperty] private string _decorFrameLabel   = "Section";
        [ObservableProperty] private bool   _decorFrameEnabled = false;
        [ObservableProperty] private string _showDecorFrameLabel      = "Show";
        [ObservableProperty] private bool   _showDecorFrame           = false;
        [ObservableProperty] private string _decorFrameColor          = "#4d96ff";
        /// <summary>
        /// The frame's width defaults to 0.4, while its X and Y fields start at 0.
        /// </summary>
        [ObservableProperty] private double _decorFrameNormW = 0.4;
    }
}
