/*
 * Lists the job manager's tasks as text rows and rewrites them on a fixed interval, using a pool
 * of rows cloned from a prefab. Rows are created only when more are needed and are never
 * destroyed; surplus rows are hidden.
 */
using System.Collections.Generic;
using Brarinix.Jobs;
using TMPro;
using UnityEngine;

namespace Brarinix.UI
{
    public class TaskListUI : MonoBehaviour
    {
        [SerializeField] private JobManager jobs;

        [Header("UI")]
        [SerializeField] private TMP_Text titleText;              // optional
        [SerializeField] private Transform contentRoot;           // where rows spawn
        [SerializeField] private TMP_Text rowPrefab;              // simple prefab with TMP_Text

        [Header("Refresh")]
        [SerializeField] private float refreshSeconds = 0.25f;

        private readonly List<TMP_Text> _rows = new List<TMP_Text>();
        private float _t;

        private void Update()
        {
            if (jobs == null || contentRoot == null || rowPrefab == null)
            {
                return;
            }

            // The first redraw comes only after one full interval, and nothing updates while a
            // required reference is missing.
            _t += Time.deltaTime;
            if (_t < refreshSeconds)
            {
                return;
            }

            _t = 0f;
            Redraw();
        }

        private void Redraw()
        {
            var tasks = jobs.Tasks;

            if (titleText != null)
            {
                titleText.text = $"Tasks ({tasks.Count})";
            }

            // The pool only grows; for example, 5 tasks then 3 keeps five rows, and the loop below
            // hides rows 3 and 4.
            EnsureRowCount(tasks.Count);

            for (int i = 0; i < tasks.Count; i++)
            {
                _rows[i].gameObject.SetActive(true);
                // Each row shows the task's DebugString, rewritten on every refresh.
                _rows[i].text = tasks[i].DebugString();
            }

            for (int i = tasks.Count; i < _rows.Count; i++)
            {
                _rows[i].gameObject.SetActive(false);
            }
        }

        private void EnsureRowCount(int count)
        {
            while (_rows.Count < count)
            {
                var t = Instantiate(rowPrefab, contentRoot);
                t.gameObject.SetActive(true);
                _rows.Add(t);
            }
        }
    }
}
