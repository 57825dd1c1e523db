/*
 * Holds the text of a page script for cosmetic filtering and turns rule data into a JSON payload
 * embedded in script text. BuildPayload opens one JSON object and writes a format version and a
 * hash into it. It then calls WriteGroup twice, once for each optional FilterIndex, and passes the
 * same two global selector lists both times. The finished JSON bytes are decoded, quoted a second
 * time as a JSON string literal, passed through two ordinal replacements and substituted into a
 * template string. Both methods write through one Utf8JsonWriter, so WriteGroup is only valid
 * between the root object's start and end. BuildPayload keeps no state between calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using App.Strings;

namespace AdFilter;

/// <summary>
/// Builds the cosmetic filtering script injected into web pages. The rule data for ads and
/// cookie prompts is written as JSON and embedded into the script text.
/// </summary>
public static class CosmeticScriptBuilder
{
    /// <summary>
    /// Version of the payload format written into the embedded data.
    /// </summary>
    public const int FormatVersion = 2;

    /// <summary>
    /// Placeholder in the cosmetic script that stands for the embedded rule data.
    /// </summary>
    private const string DataPlaceholder = "__CLIPNEST_COSMETIC_DATA__";

    /// <summary>
    /// A self-invoking JavaScript function that returns a status string. It reads toggles from a
    /// shared window flags object and skips pages that are not http or https. On a repeat run it
    /// refreshes the running copy when the embedded hash matches, and disposes that copy when it
    /// does not. Per group it gathers selectors for the host and its parent domains
    /// (a.b.example.com gives a.b.example.com, b.example.com, example.com) and writes them as
    /// display:none rules in chunks of 400. It also compiles procedural rules, hides ad labels and
    /// folds boxes that stay empty for 2.5 s, rerunning through a debounced timer and a mutation
    /// observer.
    /// </summary>
    private const string Script = """
(() => {
  const flags = window.__clipNestAdFilterFlags ||
    (window.__clipNestAdFilterFlags = { blockRequests: true, skipVideoAds: false, hideCookiePrompts: true });

  const host = String(location.hostname || '').toLowerCase().replace(/\.+$/, '');
  if (!host || (location.protocol !== 'http:' && location.protocol !== 'https:')) {
    return 'evtefen-cosmetic-skipped';
  }

  let DATA = null;
  try { DATA = __CLIPNEST_COSMETIC_DATA__; } catch { return 'evtefen-cosmetic-data-error'; }

  // A second copy of the script (a rebuilt rule set installed later in the same view)
  // replaces the running one; the same rule set just re-reads the flags.
  const existing = window.__clipNestCosmetic;
  if (existing) {
    if (existing.hash === DATA.hash) {
      try { existing.refresh(); } catch {}
      return 'evtefen-cosmetic-active';
    }
    try { existing.dispose(); } catch {}
  }

  const HIDDEN_ATTR = 'data-evtefen-hidden';

  // ----- site lookup -----------------------------------------------------------------

  const domainSuffixes = (h) => {
    const out = [];
    let start = 0;
    for (;;) {
      out.push(start === 0 ? h : h.slice(start));
      const dot = h.indexOf('.', start);
      if (dot < 0 || dot === h.length - 1) break;
      if (h.slice(dot + 1).indexOf('.') < 0) break;
      start = dot + 1;
    }
    return out;
  };
  const SUFFIXES = domainSuffixes(host);
  const underAny = (domains) => {
    if (!domains) return false;
    for (let i = 0; i < domains.length; i++) {
      const d = domains[i];
      if (host === d || host.endsWith('.' + d)) return true;
    }
    return false;
  };

  const collect = (group) => {
    const result = { selectors: [], procedural: [] };
    if (!group || !group.index || underAny(group.eh)) return result;
    const index = group.index;
    const genericHide = underAny(group.gh);
    const set = new Set();
    if (!genericHide) {
      const g = index.g || [];
      for (let i = 0; i < g.length; i++) set.add(g[i]);
      const gx = index.gx || [];
      for (let i = 0; i < gx.length; i++) { if (!underAny(gx[i][1])) set.add(gx[i][0]); }
    }
    for (let i = 0; i < SUFFIXES.length; i++) {
      const list = index.s && index.s[SUFFIXES[i]];
      if (list) for (let j = 0; j < list.length; j++) set.add(list[j]);
    }
    const sx = index.sx || [];
    for (let i = 0; i < sx.length; i++) {
      if (underAny(sx[i][1]) && !underAny(sx[i][2])) set.add(sx[i][0]);
    }
    const exceptions = new Set();
    for (let i = 0; i < SUFFIXES.length; i++) {
      const list = index.x && index.x[SUFFIXES[i]];
      if (list) for (let j = 0; j < list.length; j++) exceptions.add(list[j]);
    }
    exceptions.forEach((sel) => set.delete(sel));
    result.selectors = Array.from(set);
    const p = index.p || [];
    for (let i = 0; i < p.length; i++) {
      const entry = p[i];
      const include = entry[1] || [];
      const exclude = entry[2] || [];
      if (include.length > 0 ? !underAny(include) : genericHide) continue;
      if (exclude.length > 0 && underAny(exclude)) continue;
      if (exceptions.has(entry[0])) continue;
      result.procedural.push(entry[0]);
    }
    return result;
  };

  // ----- stylesheet ------------------------------------------------------------------

  const SIMPLE_SELECTOR = /^(?:[a-zA-Z][a-zA-Z0-9-]*)?(?:[.#][a-zA-Z0-9_-]+)*$/;
  const isValidSelector = (sel) => {
    if (SIMPLE_SELECTOR.test(sel)) return sel.length > 0;
    try { document.querySelector(sel); return true; } catch { return false; }
  };

  const buildStyleText = (selectors, rejected) => {
    const valid = [];
    for (let i = 0; i < selectors.length; i++) {
      const sel = selectors[i];
      if (isValidSelector(sel)) valid.push(sel);
      else if (rejected) rejected.push(sel);
    }
    let css = '';
    for (let i = 0; i < valid.length; i += 400) {
      css += valid.slice(i, i + 400).join(',\n') + '\n{display:none!important;}\n';
    }
    return css;
  };

  const styles = new Map();
  const installStyle = (id, css) => {
    let style = styles.get(id) || null;
    if (!css) {
      if (style) { try { style.remove(); } catch {} styles.delete(id); }
      return;
    }
    if (!style) {
      style = document.createElement('style');
      style.setAttribute('data-evtefen-cosmetic', id);
      styles.set(id, style);
    }
    if (style.textContent !== css) style.textContent = css;
    reattachStyle(style);
  };
  const reattachStyle = (style) => {
    const parent = document.head || document.documentElement;
    if (parent && style.parentNode !== parent) {
      try { parent.appendChild(style); } catch {}
    }
  };
  const ensureStylesAttached = () => { styles.forEach(reattachStyle); };

  // ----- procedural rules ------------------------------------------------------------

  const PROCEDURAL_OP = /:(has-text|contains|has|not|upward|remove|style|matches-css-before|matches-css-after|matches-css|min-text-length|nth-ancestor)\(/g;
  const PROCEDURAL_ONLY_OP = /:(has-text|contains|upward|remove|style|matches-css(?:-before|-after)?|min-text-length|nth-ancestor)\(/;

  const findClosingParen = (text, open) => {
    let depth = 0;
    let quote = null;
    for (let i = open; i < text.length; i++) {
      const ch = text[i];
      if (ch === '\\') { i++; continue; }
      if (quote) { if (ch === quote) quote = null; continue; }
      if (ch === '"' || ch === "'") { quote = ch; continue; }
      if (ch === '(') depth++;
      else if (ch === ')') { depth--; if (depth === 0) return i; }
    }
    return -1;
  };

  const parseTextMatcher = (arg) => {
    const raw = arg.trim();
    const regex = /^\/(.+)\/([a-z]*)$/.exec(raw);
    if (regex) {
      try { const re = new RegExp(regex[1], regex[2]); return (text) => re.test(text); } catch { return null; }
    }
    return (text) => text.indexOf(raw) >= 0;
  };

  const compile = (selector, forceProcedural) => {
    const steps = [];
    let css = '';
    let i = 0;
    let action = { type: 'hide' };
    while (i < selector.length) {
      PROCEDURAL_OP.lastIndex = i;
      const found = PROCEDURAL_OP.exec(selector);
      if (!found) { css += selector.slice(i); break; }
      const op = found[1];
      const open = found.index + found[0].length - 1;
      const close = findClosingParen(selector, open);
      if (close < 0) return null;
      const arg = selector.slice(open + 1, close);
      if ((op === 'has' || op === 'not') && !forceProcedural && !PROCEDURAL_ONLY_OP.test(arg)) {
        css += selector.slice(i, close + 1);
        i = close + 1;
        continue;
      }
      css += selector.slice(i, found.index);
      if (css.trim()) steps.push(cssStep(css, steps.length === 0));
      else if (steps.length === 0) steps.push(cssStep('*', true));
      css = '';
      i = close + 1;
      switch (op) {
        case 'has-text':
        case 'contains': {
          const matcher = parseTextMatcher(arg);
          if (!matcher) return null;
          steps.push({ type: 'has-text', test: matcher });
          break;
        }
        case 'has': {
          const inner = compile(arg, forceProcedural);
          if (!inner) return null;
          steps.push({ type: 'has', inner });
          break;
        }
        case 'not': {
          const inner = compile(arg, forceProcedural);
          if (!inner) return null;
          steps.push({ type: 'not', inner });
          break;
        }
        case 'upward':
        case 'nth-ancestor': {
          const n = parseInt(arg, 10);
          if (String(n) === arg.trim()) { if (n < 1 || n > 20) return null; steps.push({ type: 'upward', count: n }); }
          else if (op === 'upward' && isValidSelector(arg.trim())) steps.push({ type: 'upward', selector: arg.trim() });
          else return null;
          break;
        }
        case 'min-text-length': {
          const n = parseInt(arg, 10);
          if (!(n >= 0)) return null;
          steps.push({ type: 'min-text-length', count: n });
          break;
        }
        case 'matches-css':
        case 'matches-css-before':
        case 'matches-css-after': {
          const colon = arg.indexOf(':');
          if (colon <= 0) return null;
          const matcher = parseTextMatcher(arg.slice(colon + 1));
          if (!matcher) return null;
          steps.push({
            type: 'matches-css',
            property: arg.slice(0, colon).trim(),
            pseudo: op === 'matches-css-before' ? '::before' : op === 'matches-css-after' ? '::after' : null,
            test: matcher
          });
          break;
        }
        case 'remove':
          action = { type: 'remove' };
          break;
        case 'style': {
          const declarations = [];
          arg.split(';').forEach((part) => {
            const c = part.indexOf(':');
            if (c > 0) declarations.push([part.slice(0, c).trim(), part.slice(c + 1).replace(/!important/g, '').trim()]);
          });
          if (declarations.length === 0) return null;
          action = { type: 'style', declarations };
          break;
        }
        default:
          return null;
      }
    }
    if (css.trim()) steps.push(cssStep(css, steps.length === 0));
    if (steps.length === 0 || steps[0].type !== 'css') return null;
    return { steps, action };
  };

  const cssStep = (text, first) => {
    const trimmed = text.trim();
    const relative = !first && /^[\s>+~]/.test(text);
    const value = !first && relative ? ':scope ' + trimmed : trimmed;
    return { type: 'css', value, first, relative };
  };

  const queryAll = (root, selector) => {
    try { return Array.prototype.slice.call(root.querySelectorAll(selector)); } catch { return []; }
  };
  const matches = (el, selector) => { try { return el.matches(selector); } catch { return false; } };

  // Evaluates a compiled rule. `root` is the document for a top-level rule; for a nested
  // :has() it is the candidate element (descendants), for :not() the element itself.
  const evaluate = (compiled, root, self) => {
    let elements = null;
    for (let s = 0; s < compiled.steps.length; s++) {
      const step = compiled.steps[s];
      if (step.type === 'css') {
        if (elements === null) {
          if (self) elements = matches(root, step.value) ? [root] : [];
          else if (root === document) elements = queryAll(document, step.value);
          else elements = queryAll(root, ':scope ' + step.value);
        } else if (step.relative) {
          const next = [];
          for (let i = 0; i < elements.length; i++) {
            const found = queryAll(elements[i], step.value);
            for (let j = 0; j < found.length; j++) next.push(found[j]);
          }
          elements = next;
        } else {
          elements = elements.filter((el) => matches(el, step.value));
        }
      } else {
        elements = applyStep(step, elements || []);
      }
      if (elements.length === 0) break;
    }
    return elements || [];
  };

  const applyStep = (step, elements) => {
    switch (step.type) {
      case 'has-text':
        return elements.filter((el) => { try { return step.test(el.textContent || ''); } catch { return false; } });
      case 'has':
        return elements.filter((el) => evaluate(step.inner, el, false).length > 0);
      case 'not':
        return elements.filter((el) => evaluate(step.inner, el, true).length === 0);
      case 'upward': {
        const out = [];
        for (let i = 0; i < elements.length; i++) {
          let el = elements[i];
          if (step.selector) { el = el.parentElement ? el.parentElement.closest(step.selector) : null; }
          else { for (let n = 0; n < step.count && el; n++) el = el.parentElement; }
          if (el && el !== document.documentElement && el !== document.body && out.indexOf(el) < 0) out.push(el);
        }
        return out;
      }
      case 'min-text-length':
        return elements.filter((el) => (el.textContent || '').trim().length >= step.count);
      case 'matches-css':
        return elements.filter((el) => {
          try { return step.test(String(getComputedStyle(el, step.pseudo).getPropertyValue(step.property) || '')); }
          catch { return false; }
        });
      default:
        return elements;
    }
  };

  const hide = (el) => {
    try {
      if (el === document.documentElement || el === document.body) return;
      if (el.getAttribute(HIDDEN_ATTR) === '1' && el.style.getPropertyValue('display') === 'none') return;
      el.style.setProperty('display', 'none', 'important');
      el.setAttribute(HIDDEN_ATTR, '1');
    } catch {}
  };

  const act = (compiled, el) => {
    const action = compiled.action;
    if (action.type === 'remove') { try { el.remove(); } catch {} return; }
    if (action.type === 'style') {
      try { for (let i = 0; i < action.declarations.length; i++) el.style.setProperty(action.declarations[i][0], action.declarations[i][1], 'important'); } catch {}
      return;
    }
    hide(el);
  };

  let proceduralRules = [];
  const runProcedural = () => {
    if (!document.body || proceduralRules.length === 0) return;
    for (let i = 0; i < proceduralRules.length; i++) {
      const rule = proceduralRules[i];
      let found;
      try { found = evaluate(rule, document, false); } catch { continue; }
      for (let j = 0; j < found.length; j++) act(rule, found[j]);
    }
  };

  // ----- leftover labels and empty slots ----------------------------------------------

  // Sites that know they are being filtered dress the label up: "Rekląma" with a stray
  // ogonek, Cyrillic or Greek look-alike letters, zero-width characters between letters.
  // The reader sees the same word, so the comparison works on what the reader sees.
  const HOMOGLYPHS = {
    'а': 'a', 'е': 'e', 'о': 'o', 'р': 'p', 'с': 'c', 'у': 'y', 'х': 'x', 'к': 'k', 'м': 'm', 'т': 't',
    'і': 'i', 'ј': 'j', 'ѕ': 's', 'һ': 'h', 'ԁ': 'd', 'ν': 'v', 'ο': 'o', 'α': 'a', 'ε': 'e', 'ι': 'i',
    'κ': 'k', 'ρ': 'p', 'τ': 't', 'υ': 'u', 'χ': 'x', 'ı': 'i', 'ł': 'l', 'ø': 'o', 'đ': 'd', 'ħ': 'h',
    'ŧ': 't', 'ð': 'd', 'ß': 'ss'
  };
  const normalizeLabel = (text) => {
    let s = String(text || '');
    try { s = s.normalize('NFD'); } catch {}
    s = s.replace(/[\u0300-\u036f]/g, '')
      .replace(/[\u200b-\u200f\u2060\ufeff\u00ad\u2028\u2029]/g, '')
      .replace(/[\uff21-\uff3a\uff41-\uff5a]/g, (c) => String.fromCharCode(c.charCodeAt(0) - 0xfee0))
      .toLowerCase()
      .replace(/[^\x00-\x7f]/g, (c) => HOMOGLYPHS[c] || c);
    return s.replace(/\s+/g, ' ').trim().replace(/^[\-–—:·|\s]+|[\-–—:·|\s]+$/g, '').trim();
  };
  const LABELS = new Set([
    'advertisement', 'advertisements', 'advertisment', 'sponsored', 'sponsored content',
    'sponsored link', 'sponsored links', 'sponsored ad', 'sponzorováno', 'sponzorovano',
    'sponzorovaný obsah', 'sponzorovane', 'sponzorované', 'reklama', 'inzerce',
    'komerční sdělení', 'komercni sdeleni', 'komerční prezentace', 'placená reklama',
    'placená inzerce', 'anzeige', 'werbung', 'publicité', 'publicidad', 'pubblicità',
    'reklám', 'реклама', 'advertisement -', '- advertisement -', 'ad', 'ads'
  ].map(normalizeLabel));
  const AD_WORD = /(^|[^a-z])(ad|ads|adv|advert|advertisement|advertising|reklam|reklama|reklamy|banner|banners|sponsor|sponsored|sponzor|promo|inzerce|inzerat|commercial|adsbox|adslot|adunit|adbox|adcontainer|adwrapper)([^a-z]|$)/i;

  const isLabelText = (text) => {
    if (!text || text.length > 60) return false;
    return LABELS.has(normalizeLabel(text));
  };
  const isAdNamed = (el) => {
    try {
      const className = typeof el.className === 'string' ? el.className : '';
      return AD_WORD.test((el.id || '') + ' ' + className + ' ' + (el.getAttribute('data-ad') !== null || el.getAttribute('data-ad-slot') !== null ? 'ad' : ''));
    } catch { return false; }
  };

  const CONTENT_TAGS = /^(IMG|VIDEO|AUDIO|IFRAME|CANVAS|SVG|OBJECT|EMBED|INPUT|SELECT|TEXTAREA|BUTTON|PICTURE|FRAME)$/;
  const STOP_TAGS = /^(BODY|HTML|MAIN|FORM)$/;
  const COLLAPSED_ATTR = 'data-evtefen-collapsed';

  // True when something a person would see is inside: text, media, controls or a
  // background picture. Elements hidden by this script do not count.
  const hasVisibleContent = (el, depth) => {
    if (depth > 12) return true;
    const children = el.childNodes;
    for (let i = 0; i < children.length; i++) {
      const node = children[i];
      if (node.nodeType === 3) { if (node.nodeValue && node.nodeValue.trim()) return true; continue; }
      if (node.nodeType !== 1) continue;
      if (node.getAttribute(HIDDEN_ATTR) === '1' || node.getAttribute(COLLAPSED_ATTR) === '1') continue;
      if (node.tagName === 'SCRIPT' || node.tagName === 'STYLE' || node.tagName === 'NOSCRIPT' || node.tagName === 'TEMPLATE') continue;
      let style = null;
      try { style = getComputedStyle(node); } catch {}
      if (style && style.display === 'none') continue;
      if (CONTENT_TAGS.test(node.tagName)) return true;
      if (style && style.backgroundImage && style.backgroundImage !== 'none') return true;
      if (node.hasAttribute('contenteditable') || node.getAttribute('role') === 'textbox') return true;
      if (hasVisibleContent(node, depth + 1)) return true;
    }
    return false;
  };

  // Elements folded away because they were empty. They are re-checked on every pass and
  // shown again the moment real content turns up, so a slow widget only flickers.
  const collapsed = new Set();
  const collapse = (el) => {
    try {
      if (el === document.documentElement || el === document.body) return;
      el.style.setProperty('display', 'none', 'important');
      el.setAttribute(COLLAPSED_ATTR, '1');
      collapsed.add(el);
    } catch {}
  };
  const reviveCollapsed = () => {
    collapsed.forEach((el) => {
      try {
        if (!el.isConnected) { collapsed.delete(el); return; }
        if (!hasVisibleContent(el, 0)) return;
        el.style.removeProperty('display');
        el.removeAttribute(COLLAPSED_ATTR);
        collapsed.delete(el);
      } catch {}
    });
  };

  // Folds away the empty containers above an element that was just hidden: an ad slot is
  // usually several nested boxes, and with the ad gone every one of them is blank. Stops
  // at the first ancestor that still shows something.
  const collapseEmptyAncestors = (el, maxLevels) => {
    let node = el.parentElement;
    for (let level = 0; node && level < maxLevels; level++) {
      if (STOP_TAGS.test(node.tagName)) return;
      if (hasVisibleContent(node, 0)) return;
      collapse(node);
      node = node.parentElement;
    }
  };

  // ----- blank slots ---------------------------------------------------------------

  // A refused ad leaves a box the page has sized for it and nothing inside. Sites that
  // randomise their class names to defeat lists still cannot avoid that: a box of ad
  // proportions with no text, picture, frame, control or background that stays empty for
  // a few seconds is folded away, together with the empty wrappers around it.
  const emptySince = new WeakMap();
  const EMPTY_SLOT_GRACE_MS = 2500;
  const PAGE_AGE_MIN_MS = 3000;
  const looksLikeSlot = (w, h) => (w >= 250 && h >= 200) || (w >= 700 && h >= 80 && h <= 300);
  const MEDIA_TAGS = ['video', 'audio', 'canvas', 'iframe', 'object', 'embed'];
  const isInsideMediaComponent = (el, area) => {
    let node = el.parentElement;
    for (let level = 0; node && level < 6 && node !== document.body; level++) {
      const nodeArea = node.offsetWidth * node.offsetHeight;
      if (nodeArea > area * 4) return false;
      for (let i = 0; i < MEDIA_TAGS.length; i++) {
        if (node.getElementsByTagName(MEDIA_TAGS[i]).length > 0) return true;
      }
      node = node.parentElement;
    }
    return false;
  };
  const runEmptySlots = () => {
    if (!document.body || performance.now() < PAGE_AGE_MIN_MS) return;
    const viewportW = window.innerWidth || 1;
    const viewportH = window.innerHeight || 1;
    let candidates;
    try { candidates = document.body.querySelectorAll('div,section,aside'); } catch { return; }
    const now = performance.now();
    let checked = 0;
    for (let i = 0; i < candidates.length; i++) {
      const el = candidates[i];
      const w = el.offsetWidth, h = el.offsetHeight;
      if (!looksLikeSlot(w, h)) continue;
      // Page-sized wrappers are layout, not slots.
      if (w >= viewportW * 0.9 && h >= viewportH * 0.9) continue;
      if (el.getAttribute(COLLAPSED_ATTR) === '1' || el.getAttribute(HIDDEN_ATTR) === '1') continue;
      if (++checked > 400) break;
      if (el.hasAttribute('contenteditable') || el.getAttribute('role') || el.hidden ||
          el.getAttribute('aria-hidden') === 'true') { emptySince.delete(el); continue; }
      let style = null;
      try { style = getComputedStyle(el); } catch {}
      // Layers (overlays, click catchers, subtitle planes) and things already invisible
      // are not slots; nor is an empty pane inside a media component such as a player.
      // A box that grows to fill its flex row or column is layout, not a slot: it is empty on
      // purpose. Google's home page keeps its footer at the bottom of the window that way, and
      // folding the spacer made the footer jump up a few seconds after the page opened.
      if (!style || (style.backgroundImage && style.backgroundImage !== 'none') ||
          style.position === 'absolute' || style.position === 'fixed' ||
          style.visibility === 'hidden' || style.opacity === '0' ||
          parseFloat(style.flexGrow) > 0 ||
          isInsideMediaComponent(el, w * h)) { emptySince.delete(el); continue; }
      if (hasVisibleContent(el, 0)) { emptySince.delete(el); continue; }
      const since = emptySince.get(el);
      if (since === undefined) { emptySince.set(el, now); continue; }
      if (now - since < EMPTY_SLOT_GRACE_MS) continue;
      collapse(el);
      collapseEmptyAncestors(el, 6);
    }
  };

  const hideLabel = (el) => {
    if (!el || el === document.body || el === document.documentElement) return;
    try {
      if (el.closest('script,style,noscript,textarea,input,select,option,button,[contenteditable],nav,[role="navigation"]')) return;
      const own = el.textContent || '';
      const label = normalizeLabel(own);
      if (!isLabelText(own)) return;
      // "Ad"/"Ads" alone is too short to trust unless the element says so itself.
      if ((label === 'ad' || label === 'ads') && !isAdNamed(el)) return;
      // A link in a row of links is a menu entry ("Reklama" in a footer), not a label.
      if (el.tagName === 'A' && el.parentElement && el.parentElement.querySelectorAll(':scope > a').length >= 3) return;
      const rect = el.getBoundingClientRect();
      if (rect.height > 90 || rect.width > 720) return;
      hide(el);
      collapseEmptyAncestors(el, 6);
    } catch {}
  };

  // Element-based rather than text-node-based, so a label split across several nodes
  // ("Rek" + "lama", one span per letter) is still seen whole.
  const LABEL_TAGS = 'span,div,a,p,small,em,strong,b,i,h1,h2,h3,h4,h5,h6,label,figcaption,li,td,th,dt,dd,legend,caption';
  const runLabels = () => {
    if (!document.body) return;
    let candidates;
    try { candidates = document.body.querySelectorAll(LABEL_TAGS); } catch { return; }
    let checked = 0;
    for (let i = 0; i < candidates.length; i++) {
      const el = candidates[i];
      if (el.childElementCount > 6 || el.getAttribute(HIDDEN_ATTR) === '1') continue;
      const text = el.textContent;
      if (!text || text.length > 60 || !/[a-zA-Z\u00c0-\u04ff]/.test(text)) continue;
      const h = el.offsetHeight, w = el.offsetWidth;
      if (h === 0 || h > 90 || w === 0 || w > 720) continue;
      if (++checked > 4000) break;
      if (!isLabelText(text)) continue;
      hideLabel(el);
    }
  };

  // Called by the request filter when it removes an ad frame or script: folds away the
  // slot that held it, so no blank box marks where the ad was.
  window.__clipNestCollapse = (element) => {
    try {
      let node = element && element.nodeType === 1 ? element : null;
      for (let level = 0; node && level < 5; level++) {
        if (node === document.body || node === document.documentElement) return;
        if (isAdNamed(node) && !hasVisibleContent(node, 0)) { hide(node); return; }
        node = node.parentElement;
      }
    } catch {}
  };

  // ----- scheduling ------------------------------------------------------------------

  let labelsEnabled = true;
  let passTimer = 0;
  let lastSlotScan = 0;
  const pass = () => {
    passTimer = 0;
    ensureStylesAttached();
    if (proceduralRules.length > 0) { try { runProcedural(); } catch {} }
    if (labelsEnabled) { try { runLabels(); } catch {} }
    try { reviveCollapsed(); } catch {}
    if (labelsEnabled && performance.now() - lastSlotScan >= 1000) {
      lastSlotScan = performance.now();
      try { runEmptySlots(); } catch {}
    }
  };
  const schedulePass = (delay) => {
    if (passTimer) return;
    passTimer = setTimeout(pass, delay || 120);
  };

  const cache = new Map();
  const groupState = (name, group) => {
    if (cache.has(name)) return cache.get(name);
    const collected = collect(group);
    const state = { css: buildStyleText(collected.selectors, null), procedural: [] };
    for (let i = 0; i < collected.procedural.length; i++) {
      const compiled = compile(collected.procedural[i], false);
      if (compiled) state.procedural.push(compiled);
    }
    cache.set(name, state);
    return state;
  };

  const apply = () => {
    const ads = flags.blockRequests !== false ? groupState('ads', DATA.ads) : null;
    const cookies = flags.hideCookiePrompts !== false ? groupState('cookies', DATA.cookies) : null;
    installStyle('ads', ads ? ads.css : '');
    installStyle('cookies', cookies ? cookies.css : '');
    proceduralRules = [].concat(ads ? ads.procedural : [], cookies ? cookies.procedural : []);
    labelsEnabled = flags.blockRequests !== false;
    schedulePass(0);
  };

  let observer = null;
  const timers = [];
  const dispose = () => {
    try { if (observer) observer.disconnect(); } catch {}
    observer = null;
    timers.forEach((t) => { try { clearTimeout(t); } catch {} });
    if (passTimer) { try { clearTimeout(passTimer); } catch {} passTimer = 0; }
    styles.forEach((style) => { try { style.remove(); } catch {} });
    styles.clear();
    proceduralRules = [];
    labelsEnabled = false;
    collapsed.forEach((el) => { try { el.style.removeProperty('display'); el.removeAttribute(COLLAPSED_ATTR); } catch {} });
    collapsed.clear();
    if (window.__clipNestCosmetic && window.__clipNestCosmetic.hash === DATA.hash) {
      try { delete window.__clipNestCosmetic; } catch { window.__clipNestCosmetic = null; }
      try { delete window.__clipNestCollapse; } catch { window.__clipNestCollapse = null; }
    }
  };

  window.__clipNestCosmetic = { hash: DATA.hash, refresh: apply, dispose };

  try { apply(); } catch {}

  try {
    observer = new MutationObserver(() => schedulePass(150));
    observer.observe(document, { childList: true, subtree: true });
  } catch {}
  try { document.addEventListener('DOMContentLoaded', () => schedulePass(0)); } catch {}
  try { window.addEventListener('load', () => schedulePass(0)); } catch {}
  // Late ad injection is common; a few timed passes catch what the observer debounced away,
  // and the blank-slot check needs a look after the page has settled.
  [1000, 3000, 4500, 6000, 8000, 11000, 15000, 22000, 30000, 45000, 60000].forEach((delay) => { try { timers.push(setTimeout(() => schedulePass(0), delay)); } catch {} });

  return 'evtefen-cosmetic-active';
})();
""";

    private static readonly JsonWriterOptions WriterOptions = new JsonWriterOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Settings for the second serialisation, which turns the whole JSON text into a single JSON
    /// string literal. With the same relaxed encoder, that quoting step mainly escapes the
    /// characters JSON itself requires, such as double quotes, backslashes and control characters,
    /// rather than every HTML-sensitive or non-ASCII character.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Returns the template text with its marker replaced by the quoted payload. Either group may
    /// be null, and that group is then written as a JSON null rather than left out. The two global
    /// lists are copied into every non-null group in their enumeration order, with duplicates kept.
    /// They may only be null when both groups are null, because foreach on a null collection throws
    /// NullReferenceException.
    /// </summary>
    public static string BuildPayload(
        string hash,
        FilterIndex? ads,
        FilterIndex? cookies,
        IReadOnlyCollection<string> specificGlobal,
        IReadOnlyCollection<string> proceduralGlobal)
    {
        // Growable in-memory buffer for the UTF-8 JSON bytes. It is read with ToArray only after
        // the writer's using block has ended.
        var memory = new MemoryStream();
        // Utf8JsonWriter buffers its output and pushes it to the stream on Flush or Dispose.
        // Disposing it at the end of this block is what moves every byte into memory. Calling
        // memory.ToArray inside the block could return a truncated document.
        using (var writer = new Utf8JsonWriter(memory, WriterOptions))
        {
            // Root object. Each later write here and in WriteGroup uses a property name, and the
            // writer's default validation throws InvalidOperationException for a named property
            // outside an object.
            writer.WriteStartObject();
            // Version number from FormatVersion, currently 2, written unquoted as a JSON number
            // under the key returned by StringTable.alh().
            writer.WriteNumber(StringTable.alh(), FormatVersion);
            // Hash string, escaped by the writer with the relaxed encoder. A script that compares
            // it against a running copy's hash relies on the text being written unchanged.
            writer.WriteString(StringTable.aIr(), hash);
            // First group, built from the ads index. The output keeps call order, so this property
            // comes before the cookies group. Both groups receive the same two global collections.
            WriteGroup(writer, StringTable.aCG(), ads, specificGlobal, proceduralGlobal);
            // Second group, built from the cookies index. When cookies is null only a null
            // property is written, while the global lists still appear in the ads group if ads is
            // set.
            WriteGroup(writer, StringTable.alI(), cookies, specificGlobal, proceduralGlobal);
            // Closes the root object and brings the writer back to depth zero, so the flush on
            // dispose yields one complete JSON document.
            writer.WriteEndObject();
        }

        // Serialising the decoded JSON text as a string produces a JSON string literal. For a text
        // such as {"v":2}, the result is "{\"v\":2}": it gains outer quotes, and each inner quote
        // and backslash gains a backslash. Two ordinal replacements then run in sequence. The
        // second one sees the output of the first, and both compare characters exactly with no
        // culture rules.
        var quoted = JsonSerializer.Serialize(Encoding.UTF8.GetString(memory.ToArray()), SerializerOptions)
            .Replace(StringTable.ali(), StringTable.alJ(), System.StringComparison.Ordinal)
            .Replace(StringTable.alj(), StringTable.alK(), System.StringComparison.Ordinal);
        // string.Replace swaps every ordinal occurrence of the StringTable.alL() marker in the
        // StringTable.alk() template for the quoted literal framed by StringTable.all() and
        // StringTable.EM(). If the marker does not occur, the template comes back with the same
        // content. If it occurs twice, the payload is inserted twice.
        return StringTable.alk().Replace(StringTable.alL(), StringTable.all() + quoted + StringTable.EM(), System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Writes one named group property into the object that is currently open. The writer must
    /// already be inside an object, which BuildPayload guarantees by calling this between
    /// WriteStartObject and WriteEndObject.
    /// </summary>
    private static void WriteGroup(
        Utf8JsonWriter writer,
        string name,
        FilterIndex? site,
        IReadOnlyCollection<string> specificGlobal,
        IReadOnlyCollection<string> proceduralGlobal)
    {
        // A missing index gives no group object at all, and the global lists are skipped for that
        // group.
        if (site is null)
        {
            // Writes the property with a JSON null value instead of omitting it, so the key is
            // still present in the payload.
            writer.WriteNull(name);
            return;
        }

        // Names the group and opens its nested object. The pairing matches the WriteEndObject at
        // the end of this method.
        writer.WritePropertyName(name);
        writer.WriteStartObject();
        // Writes the name for the site index; site.WriteJson supplies its value. WriteJson must
        // write exactly one complete JSON value. If it writes none or more than one, the next
        // WriteStartArray hits the writer's validation and throws.
        writer.WritePropertyName(StringTable.alM());
        site.WriteJson(writer);

        // WriteStartArray with a name writes the property and its opening bracket in one call.
        // Each selector becomes one string element, in the collection's enumeration order, with no
        // deduplication.
        writer.WriteStartArray(StringTable.alm());
        foreach (var selector in specificGlobal) writer.WriteStringValue(selector);
        writer.WriteEndArray();

        // Procedural selectors in the same form. Because both groups receive these two
        // collections, a payload with both groups present carries every global selector twice.
        writer.WriteStartArray(StringTable.alN());
        foreach (var selector in proceduralGlobal) writer.WriteStringValue(selector);
        writer.WriteEndArray();

        // Closes the group object, leaving the writer back in the root object for the next group
        // or for BuildPayload's WriteEndObject.
        writer.WriteEndObject();
    }
}
