// Plain stand-in of DOTween: tweens keep what was asked; nothing moves.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DG.Tweening;

public enum LoopType { Restart, Yoyo }

public enum LogBehaviour { ErrorsOnly }

public class Tween
{
    public object target, endValue;
    public float duration, startTime;
    public bool isRelative;
    public int loops = 1;
    public LoopType loopType;
}

public class Sequence : Tween
{
    public List<Tween> tweens = new List<Tween>();
    public Sequence Append(Tween tween) => Insert(Duration(), tween);
    public Sequence Join(Tween tween) => Insert(tweens.Last().startTime, tween);
    /// <summary>
    /// Loops are not counted here; DOTween's Duration counts them by default.
    /// </summary>
    public float Duration() => tweens.Select(t => t.startTime + t.duration).DefaultIfEmpty().Max();

    public Sequence Insert(float atPosition, Tween tween)
    {
        tween.startTime = atPosition;
        tweens.Add(tween);
        DOTween.PlayingTweens().Remove(tween);
        return this;
    }
}

public static class DOTween
{
    static List<Tween> playing = new List<Tween>();

    public static void Init(bool recycleAllByDefault, bool useSafeMode, LogBehaviour logBehaviour) { }
    /// <summary>
    /// Gives the live list itself, empty rather than null, and no tween ever finishes to leave it;
    /// DOTween returns null when nothing is playing.
    /// </summary>
    public static List<Tween> PlayingTweens() => playing;
    public static Sequence Sequence() => Play(new Sequence());
    public static Tween To(Func<Vector3> getter, Action<Vector3> setter, Vector3 endValue, float duration) => Play(new Tween { endValue = endValue, duration = duration });
    public static Tween DOMove(this Transform target, Vector3 endValue, float duration) => Play(target, endValue, duration);
    public static Tween DOMoveX(this Transform target, float endValue, float duration) => Play(target, endValue, duration);
    public static Tween DOMoveY(this Transform target, float endValue, float duration) => Play(target, endValue, duration);
    public static Tween DORotate(this Transform target, Vector3 endValue, float duration) => Play(target, endValue, duration);
    public static Tween DOScaleY(this Transform target, float endValue, float duration) => Play(target, endValue, duration);
    static Tween Play(Transform target, object endValue, float duration) => Play(new Tween { target = target, endValue = endValue, duration = duration });

    static T Play<T>(T tween) where T : Tween
    {
        playing.Add(tween);
        return tween;
    }

    public static T SetRelative<T>(this T tween) where T : Tween
    {
        tween.isRelative = true;
        return tween;
    }

    public static T SetLoops<T>(this T tween, int loops, LoopType loopType) where T : Tween
    {
        (tween.loops, tween.loopType) = (loops, loopType);
        return tween;
    }
}
