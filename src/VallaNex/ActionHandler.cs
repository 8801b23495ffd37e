/*
 * Runs timed tweens on Unity objects. A root handler, whose owner is null, never runs actions
 * itself: each Add on it creates a new ActionHandler component on the same GameObject, records it
 * in sequences and returns it. Calls on that returned sequence enqueue into its own queue. Each
 * sequence's Update runs the head action with the frame time and hands the time left over to the
 * next action. When the queue empties, it calls Finish, which unlinks the sequence from its owner
 * and destroys the component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VallaNex
{
    // Every call made on the handler itself starts a new sequence that runs beside the others; calls
    // chained on the handler it returns run one after another, each over its duration with its easing.
    public class ActionHandler : MonoBehaviour
    {
        /// <summary>
        /// One queued step. begin runs once, the first time the step is run, even when duration is
        /// 0.
        /// </summary>
        class TimedAction
        {
            public float duration;
            public Easing.EasingType easing;
            public Action begin;
            public Action<float> update;
            public Action end;
            public float elapsed;
            public bool begun;

            // Returns the time left over once the action is done, or -1 while it still runs.
            public float Run(float time)
            {
                if (!begun)
                {
                    begun = true;
                    if (begin != null)
                    {
                        begin();
                    }
                }
                elapsed += time;
                if (elapsed < duration)
                {
                    if (update != null)
                    {
                        // For example, with duration 0.5, elapsed 0.2 and EASE_IN, update receives
                        // 0.4 squared, which is 0.16.
                        update(Easing.Ease(easing, elapsed / duration));
                    }
                    return -1f;
                }
                if (update != null)
                {
                    // The final update always receives exactly 1, so the tween lands on its target
                    // whatever the easing. With duration 0.5, elapsed 0.4 and a frame of 0.3, the
                    // step ends and 0.2 is returned for the next step.
                    update(1f);
                }
                if (end != null)
                {
                    end();
                }
                return elapsed - duration;
            }
        }

        /// <summary>
        /// Null on a root handler. It is set only on the sequence components that Add creates.
        /// </summary>
        ActionHandler owner;
        bool finished;
        readonly List<ActionHandler> sequences = new List<ActionHandler>();
        readonly Queue<TimedAction> actions = new Queue<TimedAction>();

        void Update()
        {
            // Root handlers, and sequences that have already finished, do no work.
            if (owner == null || finished)
            {
                return;
            }
            float time = Time.deltaTime;
            while (actions.Count > 0)
            {
                TimedAction action = actions.Peek();
                // time now holds what is left of the frame, so several short steps can complete
                // within one frame.
                time = action.Run(time);
                if (time < 0f)
                {
                    return;
                }
                // An end or update callback can clear this queue, for example through ClearActions
                // on this sequence. The head is dequeued only if it is still the step that just
                // ran.
                if (actions.Count > 0 && actions.Peek() == action)
                {
                    actions.Dequeue();
                }
            }
            Finish();
        }

        void Finish()
        {
            if (finished)
            {
                return;
            }
            // finished is set before anything else, so a call that re-enters Finish during the
            // cleanup returns early. Object.Destroy only takes effect later in the frame, and this
            // flag is what stops further Update work meanwhile.
            finished = true;
            actions.Clear();
            if (owner != null)
            {
                // Keeps the owner's sequences list to live sequences only.
                owner.sequences.Remove(this);
            }
            UnityEngine.Object.Destroy(this);
        }

        ActionHandler Add(TimedAction action)
        {
            // On the root, a new parallel sequence is created and the step goes into it. For
            // example, handler.MoveTo(a, ...).Delay(1f).Disable(a) forms one sequence of three
            // steps, while two separate handler.MoveTo calls run side by side.
            if (owner == null)
            {
                ActionHandler sequence = gameObject.AddComponent<ActionHandler>();
                sequence.owner = this;
                sequences.Add(sequence);
                return sequence.Add(action);
            }
            actions.Enqueue(action);
            return this;
        }

        public ActionHandler ClearActions()
        {
            actions.Clear();
            // Works on a copy because Finish removes each sequence from this list. The list is
            // cleared first, so those removals find nothing. On a sequence handler, sequences is
            // empty, so only the queue is cleared, and the sequence finishes on its next Update.
            List<ActionHandler> running = new List<ActionHandler>(sequences);
            sequences.Clear();
            foreach (ActionHandler sequence in running)
            {
                sequence.Finish();
            }
            return this;
        }

        public ActionHandler Delay(float duration)
        {
            // Has no callbacks; the step only uses up its duration.
            return Add(new TimedAction { duration = duration });
        }

        public ActionHandler MoveTo(GameObject target, Vector3 from, Vector3 to, float duration, Easing.EasingType easing)
        {
            return Add(new TimedAction
            {
                duration = duration,
                easing = easing,
                update = t => SetPosition(target, Vector3.Lerp(from, to, t))
            });
        }

        public ActionHandler MoveTo(GameObject target, Vector3 to, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            // from is read in begin, when the step reaches the head of its queue, not when MoveTo
            // is called. A chained move therefore starts where the previous step left the target.
            Vector3 from = Vector3.zero;
            return Add(new TimedAction
            {
                duration = duration,
                easing = easing,
                begin = () => from = GetPosition(target),
                update = t => SetPosition(target, Vector3.Lerp(from, to, t))
            });
        }

        public ActionHandler ScaleTo(GameObject target, Vector3 from, Vector3 to, float duration, Easing.EasingType easing)
        {
            return Add(new TimedAction
            {
                duration = duration,
                easing = easing,
                update = t => SetScale(target, Vector3.Lerp(from, to, t))
            });
        }

        public ActionHandler ScaleTo(GameObject target, Vector3 to, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            // Keeps Vector3.one when the target is null at the moment the step starts.
            Vector3 from = Vector3.one;
            return Add(new TimedAction
            {
                duration = duration,
                easing = easing,
                begin = () => from = target != null ? target.transform.localScale : from,
                update = t => SetScale(target, Vector3.Lerp(from, to, t))
            });
        }

        public ActionHandler FadeTo(GameObject target, float from, float to, float duration, Easing.EasingType easing)
        {
            return Add(new TimedAction
            {
                duration = duration,
                easing = easing,
                update = t => SetAlpha(target, Mathf.Lerp(from, to, t))
            });
        }

        public ActionHandler FadeTo(GameObject target, float to, float duration, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            // Reads the start alpha when the step begins, so it follows any earlier fade in the
            // same sequence.
            float from = 1f;
            return Add(new TimedAction
            {
                duration = duration,
                easing = easing,
                begin = () => from = GetAlpha(target),
                update = t => SetAlpha(target, Mathf.Lerp(from, to, t))
            });
        }

        // Calls onUpdate every frame with the eased progress over the duration, then func at the end.
        public ActionHandler Func(GameObject target, Action<GameObject> func, Action<GameObject, float> onUpdate = null, float duration = 0f, Easing.EasingType easing = Easing.EasingType.LINEAR)
        {
            // With the default duration of 0, the step completes in the frame it reaches the head
            // of the queue. onUpdate is then called once with 1, followed by func.
            TimedAction action = new TimedAction { duration = duration, easing = easing };
            if (onUpdate != null)
            {
                action.update = t => onUpdate(target, t);
            }
            if (func != null)
            {
                action.end = () => func(target);
            }
            return Add(action);
        }

        public ActionHandler Disable(GameObject target)
        {
            // A zero-duration step, so it takes effect as soon as every earlier step in its
            // sequence is done. The null check covers a target destroyed before this step runs.
            return Add(new TimedAction
            {
                end = () =>
                {
                    if (target != null)
                    {
                        target.SetActive(false);
                    }
                }
            });
        }

        public ActionHandler Destroy(GameObject target)
        {
            // Like Disable, this runs once the earlier steps are done, and it skips a target that
            // is already gone.
            return Add(new TimedAction
            {
                end = () =>
                {
                    if (target != null)
                    {
                        UnityEngine.Object.Destroy(target);
                    }
                }
            });
        }

        // UI elements move by their anchored position, other objects by their local position.
        static Vector3 GetPosition(GameObject target)
        {
            if (target == null)
            {
                return Vector3.zero;
            }
            RectTransform rect = target.transform as RectTransform;
            // anchoredPosition is 2D, so z comes back as 0, and SetPosition drops z again when it
            // assigns to a RectTransform.
            return rect != null ? (Vector3)rect.anchoredPosition : target.transform.localPosition;
        }

        static void SetPosition(GameObject target, Vector3 position)
        {
            if (target == null)
            {
                return;
            }
            RectTransform rect = target.transform as RectTransform;
            if (rect != null)
            {
                rect.anchoredPosition = position;
            }
            else
            {
                target.transform.localPosition = position;
            }
        }

        static void SetScale(GameObject target, Vector3 scale)
        {
            if (target != null)
            {
                target.transform.localScale = scale;
            }
        }

        // The alpha of the target's CanvasGroup if it has one, else of its Graphic.
        static float GetAlpha(GameObject target)
        {
            if (target == null)
            {
                // A missing target, or one with neither a CanvasGroup nor a Graphic, reads as
                // fully opaque.
                return 1f;
            }
            CanvasGroup group = target.GetComponent<CanvasGroup>();
            if (group != null)
            {
                return group.alpha;
            }
            Graphic graphic = target.GetComponent<Graphic>();
            return graphic != null ? graphic.color.a : 1f;
        }

        static void SetAlpha(GameObject target, float alpha)
        {
            if (target == null)
            {
                return;
            }
            CanvasGroup group = target.GetComponent<CanvasGroup>();
            // A CanvasGroup takes precedence, and then the Graphic is left untouched.
            if (group != null)
            {
                group.alpha = alpha;
                return;
            }
            Graphic graphic = target.GetComponent<Graphic>();
            if (graphic != null)
            {
                // Color is a struct, so the alpha is changed on a copy and the copy is assigned
                // back.
                Color color = graphic.color;
                color.a = alpha;
                graphic.color = color;
            }
        }
    }
}
