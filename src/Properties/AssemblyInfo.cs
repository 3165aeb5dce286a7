using System.Runtime.CompilerServices;

// 测试项目可访问内部类型（自助机流程框架）
[assembly: InternalsVisibleTo("DordaVik.Tests")]
