/*
 * Shows a preview stage's texture in a RawImage and lets the mouse drive the stage camera. Tick,
 * called each frame, sizes the stage viewport to the content rect in physical pixels and crops the
 * image UVs to keep the texture's aspect. It also turns input over the rect into orbit, pivot
 * lift, zoom and a double-click view reset. The stage's TextureChanged event rebinds the image.
 * Detach unsubscribes, hides the image and either disposes or hides the stage, after which Tick
 * returns false.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SonsStage = Dortelio.Sons.PreviewStage;

namespace Dortelio.Loader;

internal sealed class ScreenStageView
{
    private readonly RawImage? _image;
    private readonly RectTransform _content;
    private readonly Canvas? _canvas;
    /// <summary>
    /// Kept so that Detach removes the same delegate instance the constructor subscribed.
    /// </summary>
    private readonly Action<Texture> _textureChanged;

    /// <summary>
    /// Subscribes before the initial Bind so that a later texture change is not missed, and starts
    /// from the full 0..1 UV rect.
    /// </summary>
    internal ScreenStageView(SonsStage stage, bool disposeOnClose, RawImage? image,
        RectTransform content, Canvas? canvas)
    {
        Target = stage;
        DisposeOnClose = disposeOnClose;
        _image = image;
        _content = content;
        _canvas = canvas;
        _textureChanged = Bind;
        stage.TextureChanged += _textureChanged;
        _image!.uvRect = _uv;
        Bind(stage.Texture);
        _image.gameObject.SetActive(true);
    }

    internal SonsStage Target { get; }
    internal bool DisposeOnClose { get; }

    /// <summary>
    /// Ignored after Detach or once the stage is no longer alive.
    /// </summary>
    internal void SetVisible(bool visible)
    {
        if (!_detached && Target.IsAlive) Target.Visible = visible;
    }

    /// <summary>Sizes the surface to the viewport, frames its texture, and routes input. Returns false once
    /// the surface is gone, so the host can drop this member.</summary>
    internal bool Tick()
    {
        if (_detached) return false;
        if (!Target.IsAlive)
        {
            Detach(dispose: false);
            return false;
        }

        // Canvas scale converts layout units to pixels. Example: a 400 by 300 rect at scale 1.5
        // gives a 600 by 450 viewport and an aspect of 1.333.
        var scale = _canvas != null ? _canvas.scaleFactor : 1f;
        var rect = _content.rect;
        var width = Mathf.RoundToInt(rect.width * scale);
        var height = Mathf.RoundToInt(rect.height * scale);
        if (width > 0 && height > 0)
        {
            Target.SetViewportPixels(width, height);
            Fit(rect.width / rect.height);
        }

        // Input is routed even when the rect has no size; lifting then does nothing because the
        // height is zero.
        Route(height);
        return true;
    }

    /// <summary>
    /// Runs only once. Drag state is cleared so nothing continues after detaching, and a stage that
    /// is already dead only has its UI cleaned up.
    /// </summary>
    internal void Detach(bool dispose)
    {
        if (_detached) return;
        _detached = true;
        _orbiting = false;
        _lifting = false;
        Target.TextureChanged -= _textureChanged;
        if (_image != null)
        {
            _image.texture = null;
            _image.gameObject.SetActive(false);
        }

        if (!Target.IsAlive) return;
        if (dispose) Target.Dispose();
        else Target.Visible = false;
    }

    /// <summary>
    /// Texture size is cached for Fit. A null texture records zero and leaves the UVs unchanged
    /// until a real one arrives.
    /// </summary>
    private void Bind(Texture? texture)
    {
        if (_detached || _image == null) return;
        _image.texture = texture;
        _textureWidth = texture != null ? texture.width : 0;
        _textureHeight = texture != null ? texture.height : 0;
    }

    /// <summary>
    /// Centres the crop on the wider axis. Example: a 1920 by 1080 texture (1.778) in a 1.333 view
    /// keeps 0.75 of the width, starting at x 0.125.
    /// </summary>
    private void Fit(float viewAspect)
    {
        if (_textureWidth <= 0 || _textureHeight <= 0 || !float.IsFinite(viewAspect) || viewAspect <= 0f) return;
        var textureAspect = (float)_textureWidth / _textureHeight;
        // Cropping keeps the texture's proportions instead of stretching it into the viewport.
        Rect uv = textureAspect > viewAspect
            ? new Rect((1f - viewAspect / textureAspect) * .5f, 0f, viewAspect / textureAspect, 1f)
            : new Rect(0f, (1f - textureAspect / viewAspect) * .5f, 1f, textureAspect / viewAspect);
        // uvRect is written only when the crop changes.
        if (uv.x != _uv.x || uv.y != _uv.y || uv.width != _uv.width || uv.height != _uv.height)
        {
            _uv = uv;
            _image!.uvRect = uv;
        }
    }

    /// <summary>
    /// Presses only start over the rect, but an orbit or lift keeps tracking until its button is
    /// released, even outside the rect.
    /// </summary>
    private void Route(int heightPixels)
    {
        var mouse = (Vector2)Input.mousePosition;
        var over = RectTransformUtility.RectangleContainsScreenPoint(_content, mouse, null);

        if (over && Input.GetMouseButtonDown(0))
        {
            var now = Time.unscaledTime;
            // A second press within 0.3 s and 6 pixels resets the view. Clearing _lastClick makes
            // a third press count as a new single click.
            if (now - _lastClick <= DoubleClickSeconds && (mouse - _lastClickAt).sqrMagnitude <= DoubleClickSlop * DoubleClickSlop)
            {
                _lastClick = float.NegativeInfinity;
                _orbiting = false;
                Target.ResetView(false);
            }
            else
            {
                _lastClick = now;
                _lastClickAt = mouse;
                _orbiting = true;
                _orbitFrom = mouse;
            }
        }
        if (_orbiting)
        {
            if (!Input.GetMouseButton(0)) _orbiting = false;
            else
            {
                var delta = mouse - _orbitFrom;
                _orbitFrom = mouse;
                // Vertical motion is inverted. Example: moving 40 pixels right and 10 up orbits by
                // 10 and -2.
                if (delta.sqrMagnitude > 0f) Target.Orbit(delta.x * YawPerPixel, -delta.y * PitchPerPixel);
            }
        }

        if (over && Input.GetMouseButtonDown(2))
        {
            _lifting = true;
            _liftFrom = mouse;
        }
        if (_lifting)
        {
            if (!Input.GetMouseButton(2)) _lifting = false;
            else
            {
                var delta = mouse.y - _liftFrom.y;
                _liftFrom = mouse;
                // Scaled by the viewport height so that a full-height drag lifts by 0.6. Example:
                // dragging up 100 of 500 pixels calls LiftPivot(-0.12).
                if (delta != 0f && heightPixels > 0) Target.LiftPivot(-delta / heightPixels * LiftPerHeight);
            }
        }

        if (over)
        {
            var wheel = MenuScroll.ReadWheel();
            if (wheel != 0f) Target.Zoom(wheel);
        }
    }

    private const float YawPerPixel = 0.25f;
    private const float PitchPerPixel = 0.2f;
    private const float LiftPerHeight = 0.6f;
    private const float DoubleClickSeconds = 0.3f;
    private const float DoubleClickSlop = 6f;

    private int _textureWidth;
    private int _textureHeight;
    private Rect _uv = new(0f, 0f, 1f, 1f);
    private bool _orbiting;
    private bool _lifting;
    private Vector2 _orbitFrom;
    private Vector2 _liftFrom;
    private Vector2 _lastClickAt;
    /// <summary>
    /// Starts at negative infinity so the first press can never count as a double click.
    /// </summary>
    private float _lastClick = float.NegativeInfinity;
    private bool _detached;
}
