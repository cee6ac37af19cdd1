/*
 * Distinguishes where an app comes from: a desktop install or a Store package.
 */
namespace ZalsaNia.App.ViewModels;

public enum AppSource { Desktop, Store }
