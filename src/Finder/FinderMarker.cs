/*
 * Keeps one HUD marker for a worker. Each frame, Show projects a point above the worker's head to
 * the screen. If that point is well inside the screen, an arrow bobs over it. If it is off screen
 * or behind the camera, the marker is pinned to the screen border in the worker's direction, with
 * the arrow turned outward. The UI objects are built on the first Show that finds both HUDs, under
 * the enemy HUD root, and are reused after that. Hide only deactivates them, so Show has to run
 * every frame to keep the marker placed and its text current.
 */
using DvergrWorkers.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DvergrWorkers.Finder
{
    /// <summary>
    /// Screen marker for a tracked worker: above its head when on screen, otherwise clamped to the screen
    /// edge with an arrow pointing toward it. Shows the worker's name and distance.
    /// </summary>
    internal sealed class FinderMarker
    {
        private const float EdgeMargin = 70f;
        private const float HeadClearance = 0.9f;

        private GameObject _root;
        private RectTransform _arrow;
        private Image _arrowImage;
        private RectTransform _label;
        private TextMeshProUGUI _text;
        private Canvas _canvas;

        public void Show(WorkerBrain worker, string name, float distance)
        {
            Camera camera = Utils.GetMainCamera();
            if (camera == null || !EnsureCreated())
            {
                Hide();
                return;
            }

            Character character = worker.GetComponent<Character>();
            // Without a Character component this assumes a head 2 m above the transform;
            // HeadClearance is then added on top in both cases.
            Vector3 head = (character != null ? character.GetTopPoint() : worker.transform.position + Vector3.up * 2f)
                         + Vector3.up * HeadClearance;
            Vector3 screen = Utils.WorldToScreenPointScaled(camera, head);

            float width = Screen.width;
            float height = Screen.height;
            float margin = EdgeMargin * (_canvas != null ? _canvas.scaleFactor : 1f);
            bool behind = screen.z < 0f;
            // The marker counts as on screen only when the point is inside the screen with margin
            // pixels of inset on all four sides.
            bool fits = !behind && screen.x >= margin && screen.x <= width - margin
                                 && screen.y >= margin && screen.y <= height - margin;
            _root.SetActive(true);

            Vector2 at = screen;
            // Vertical bob of plus or minus 4 units, repeating every 2π/3 seconds.
            float bob = Mathf.Sin(Time.time * 3f) * 4f;
            if (fits)
            {
                _arrow.localEulerAngles = Vector3.zero;
                _arrow.localPosition = new Vector3(0f, bob, 0f);
                _label.localPosition = new Vector3(0f, 34f, 0f);
            }
            else
            {
                Vector2 centre = new Vector2(width * 0.5f, height * 0.5f);
                Vector2 toward = (Vector2)screen - centre;
                if (behind) toward = -toward;
                // A point that projects almost onto the centre has no usable direction, so the
                // marker falls back to the bottom edge.
                if (toward.sqrMagnitude < 1f) toward = Vector2.down;

                // Gives the scale at which the centre-to-point vector first meets the inset
                // border. For example, on 1920x1080 with margin 70 and toward (1000, 100), the x
                // limit is 890/1000 = 0.89 and the y limit is 470/100 = 4.7. The smaller value
                // wins, so the marker lands at (1850, 629).
                float reach = Mathf.Min(
                    Mathf.Abs(toward.x) > 0.01f ? (centre.x - margin) / Mathf.Abs(toward.x) : float.MaxValue,
                    Mathf.Abs(toward.y) > 0.01f ? (centre.y - margin) / Mathf.Abs(toward.y) : float.MaxValue);
                at = centre + toward * reach;

                Vector2 outward = toward.normalized;
                float angle = Mathf.Atan2(outward.y, outward.x) * Mathf.Rad2Deg + 90f;
                _arrow.localEulerAngles = new Vector3(0f, 0f, angle);
                _arrow.localPosition = outward * bob;
                // The label sits inward from the arrow, on the screen side of the pinned marker.
                _label.localPosition = -outward * 46f;
            }
            _root.transform.position = at;

            // The name goes through Localization, so a $ token is translated. The distance is
            // rounded to whole metres.
            _text.text = "<color=#6bff80>" + Localization.instance.Localize(name) + "</color>\n"
                       + Mathf.RoundToInt(distance) + " m";
            // Alpha pulses between 0.75 and 1.
            float alpha = Mathf.Lerp(0.75f, 1f, (Mathf.Sin(Time.time * 4f) + 1f) * 0.5f);
            _arrowImage.color = new Color(WorkerFinder.Green.r, WorkerFinder.Green.g, WorkerFinder.Green.b, alpha);
        }

        public void Hide()
        {
            if (_root != null)
                _root.SetActive(false);
        }

        /// <summary>
        /// Returns false until both Hud and EnemyHud exist. After a successful build it returns
        /// true at once without checking the HUDs again.
        /// </summary>
        private bool EnsureCreated()
        {
            if (_root != null) return true;

            Hud hud = Hud.instance;
            EnemyHud enemies = EnemyHud.instance;
            if (hud == null || enemies == null || enemies.m_hudRoot == null)
                return false;

            _root = new GameObject("DW_FinderMarker", typeof(RectTransform));
            _root.transform.SetParent(enemies.m_hudRoot.transform, false);
            _canvas = _root.GetComponentInParent<Canvas>();

            GameObject arrowObject = new GameObject("Arrow", typeof(RectTransform), typeof(Image));
            _arrow = arrowObject.GetComponent<RectTransform>();
            _arrow.SetParent(_root.transform, false);
            _arrow.sizeDelta = new Vector2(34f, 34f);
            _arrowImage = arrowObject.GetComponent<Image>();
            _arrowImage.sprite = FinderTextures.Arrow;
            _arrowImage.raycastTarget = false;

            GameObject labelObject = new GameObject("Label", typeof(RectTransform));
            // The label stays inactive until the hover-name font and material have been copied, so
            // it is first activated with them already set.
            labelObject.SetActive(false);
            _label = labelObject.GetComponent<RectTransform>();
            _label.SetParent(_root.transform, false);
            _label.sizeDelta = new Vector2(260f, 60f);
            _text = labelObject.AddComponent<TextMeshProUGUI>();
            TextMeshProUGUI hoverName = hud.m_hoverName;
            if (hoverName != null)
            {
                _text.font = hoverName.font;
                _text.fontSharedMaterial = hoverName.fontSharedMaterial;
            }
            labelObject.SetActive(true);
            _text.fontSize = 18f;
            _text.alignment = TextAlignmentOptions.Center;
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.raycastTarget = false;
            _text.richText = true;

            // Created hidden; Show turns it on.
            _root.SetActive(false);
            return true;
        }
    }
}
