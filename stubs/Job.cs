// Stand-in for Job, a common Unity helper: a coroutine that can be killed.
using System.Collections;
using UnityEngine;

public class Job
{
  class Runner : MonoBehaviour { }

  readonly IEnumerator routine;
  bool killed;

  // Runs the routine on a behaviour of its own, so it does not depend on its caller's.
  public Job(IEnumerator routine, bool start)
  {
    this.routine = routine;
    if (start)
      new GameObject("Job").AddComponent<Runner>().StartCoroutine(Run());
  }

  public void Kill() { killed = true; }

  IEnumerator Run()
  {
    while (killed == false && routine.MoveNext())
      yield return routine.Current;
  }
}
