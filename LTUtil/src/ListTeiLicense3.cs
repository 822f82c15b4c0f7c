/*
 * Counts uses and builds a label suffix, both depending on whether the copy is registered.
 */
using System;

namespace LTUtil
{
  ///<summary>
  ///ソフトウェアの使用許諾と回数のチェックをする
  ///</summary>
  public class ListTeiLicense3
  {
    ///<summary>
    ///登録済みかどうか調べ、未登録の場合はequationに定める０から100回のループカウンタ処理をして、登録済みの場合は素通しする。
    ///</summary>
    public static int countUp(int n, bool registed)
    {
      return registed ? (n + 1) : ((n + 1) % 100);
    }
    
    /// <summary>
    /// Returns an empty suffix when registered, otherwise a trial marker for displayed text.
    /// </summary>
    public static string supplyString(bool registed)
    {
      return registed ? "" : " (Trial Version)";
    }

  }
}
