/*
 * Stand-in for the engine's bytecode loader, which node preloads with -r so that the compiled
 * .jsc files can run. The stand-in .jsc files are plain JavaScript, so this registers the .jsc
 * extension to load like a .js CommonJS module.
 */
'use strict';
require.extensions['.jsc'] = require.extensions['.js'];
